/*
 * Renders the game through one fixed-size off-screen "prescaling" buffer and then scales that
 * buffer onto the window's back buffer, using XNA framework types throughout. Registered sortable
 * items are gathered into viewports, sorted, and drawn into the buffer each frame. Draw then
 * composites the buffer into the window with a scale-and-translate matrix, adding fades,
 * transitions and a back viewport framed by black bars. Render targets are reused through two
 * weak-reference pools, and releases made off the UI thread wait until the next update. Call
 * pre_init, optionally CalculateSize, then init once; each frame call update and Draw; Destroy
 * makes init callable again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using Microsoft.Xna.Framework.Content;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using PELRILOR.Base.Performance;
using Microsoft.Xna.Framework.Media;
using System.Collections;
using Microsoft.Xna.Framework.Audio;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using BlendState = Microsoft.Xna.Framework.Graphics.BlendState;
using Color = Microsoft.Xna.Framework.Color;
using Matrix = Microsoft.Xna.Framework.Matrix;
using SpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using TaskSupport = PELRILOR.Base.TaskSupport;

namespace PELRILOR.Drawing
{
	public static class Graphics
	{
        /// <summary>
        /// Pool entry for one released target. The weak reference lets the garbage collector
        /// reclaim a pooled target that nothing else holds, and the name is read from the target at
        /// enqueue time.
        /// </summary>
        private class RenderTargetPoolItem
        {
            internal WeakReference renderTargetWr;
            internal string name;
            public RenderTargetPoolItem(RenderTarget2D item)
            {
                this.renderTargetWr = new WeakReference(item);
                this.name = item.Name;
            }
        }

        /// <summary>
        /// Attached as Tag to every target that pool_rendertarget creates. InPool is set on enqueue
        /// and cleared when handed out again; when CantPool is true, release_rendertarget passes
        /// the target to MC.Dispose instead of pooling it.
        /// </summary>
        public class RenderTargetTag
        {
            public bool InPool;
            public bool PoolDisabled;
            public bool CantPool => InPool | PoolDisabled;
        }

        /// <summary>
        /// Master list of top-level items, both Viewports and loose sprites, that prepareViewports
        /// sorts and groups. It stays null until resize_screen first assigns it, so a resize
        /// (through init and finalize_init) must happen before Draw, because prepareViewports calls
        /// AddRange on it.
        /// </summary>
        private static List<SortableGraphicItem> viewportsNorphanedSprites;
		private static bool initialized;
		private static Microsoft.Xna.Framework.Game game;
        public static GraphicsDevice Device;
        public static GraphicsDeviceManager Manager;
		public static long frame_count = 0;
        /// <summary>
        /// Both fade counters start at 1 so the brightness lerp in update_internal never divides by
        /// zero before fadeout or fadein sets a real length.
        /// </summary>
        private static int fadeLenght = 1;
        private static int fadeTimer = 1;
        /// <summary>
        /// Queues keyed by (width, height, (int)DepthFormat), so a request is only matched by a
        /// target with exactly the same size and depth format.
        /// </summary>
        private static Dictionary<Point3, Queue<RenderTargetPoolItem>> renderTargetPool = new Dictionary<Point3, Queue<RenderTargetPoolItem>>();
        /// <summary>
        /// Every target handed out by pool_rendertarget, removed again in releaseToPoolInternal;
        /// makeRenderTargetDebugInfo reads it for its pixel totals.
        /// </summary>
        private static List<RenderTarget2D> renderTargetsInUsage = new List<RenderTarget2D>();
        /// <summary>
        /// Filled by release_rendertarget from non-UI threads under a lock on this list, and
        /// drained by update_internal on the UI thread.
        /// </summary>
        private static List<RenderTarget2D> renderTargetsToReleaseNextUpdate = new List<RenderTarget2D>();
        public static BlendState overrideBlend;
        private static int incremental = 0;
        public static SpriteBatch SpriteBatch;
        /// <summary>
        /// Running frame-spread procedures (fades, waits). update steps only the top enumerator,
        /// and busy reports true while any are left.
        /// </summary>
        private static Stack<IEnumerator<bool>> procedure_stack = new Stack<IEnumerator<bool>>();
        public static bool back_viewport_enabled = false;
        private static bool _transitioning;
        private static bool _fadingIn;
        private static bool _fadingOut;

        public static bool IsTransitioning { get { return _transitioning; } }
        public static bool IsFadingIn { get { return _fadingIn; } }
        public static bool IsFadingOut { get { return _fadingOut; } }

        private static Microsoft.Xna.Framework.Graphics.Viewport prevViewport = new Microsoft.Xna.Framework.Graphics.Viewport();

        /// <summary>
        /// Changing a viewport's depth only sets the flag, so the next prepareViewports re-sorts
        /// and regroups everything.
        /// </summary>
        internal static void viewport_depth_changed(Viewport viewport)
        {
            allSpritesChanged = true;
        }

        public static Effect WaveEffect;
        public static BasicEffect TransitionEffect;
        public static RenderTarget2D frozen_screen = null;
        public static RenderTarget2D last_snapped_screen = null;
        /// <summary>
        /// Weak references to full-screen-sized buffers (prescaling, frozen, snapped) that
        /// get_buffer reuses. This is a separate pool from renderTargetPool and is keyed only by
        /// the current buffer size.
        /// </summary>
        private static Queue<WeakReference> buffer_pool = new Queue<WeakReference>();
        public static Color ClearColor;
        internal static RecolorHelper recolorHelper;

        public static Texture2D mono;
		public static Texture2D mono_t;
        /// <summary>
        /// Sprites whose order inside their viewport must be redone. prepareViewports handles them
        /// after grouping and then clears the list.
        /// </summary>
        public static List<Sprite> sprites_with_invalid_sorting = new List<Sprite>();
        private static List<Viewport> allViewports = new List<Viewport>();
		static Texture2D h_gradient;
        static Texture2D v_gradient;
        public static int transitionTimer = 0;
        public static int transitionDuration = 1;
		/// <summary>
		/// Two save slots for saveRenderTarget/restoreRenderTarget, so valid indices are 0 and 1.
		/// </summary>
		static RenderTarget2D[] oldRts = new RenderTarget2D[2];
        
        private static Viewport back_viewport;

        /// <summary>
        /// Half the difference between the back buffer and the render size per axis, set by
        /// resize_screen. The border properties and width/height derive from it.
        /// </summary>
        public static Vector2 _screen_offset = Vector2.Zero;

        /// <summary>
        /// Doubles the truncated X offset. Example: a 1920-wide back buffer with a 1600-wide render
        /// gives offset 160, so this returns 320 and width returns 1600.
        /// </summary>
        static int black_border_w
        {
            get { return (int)_screen_offset.X * 2; }
            set { _screen_offset.X = value / 2; }
        }

        static int black_border_h
        {
            get { return (int)_screen_offset.Y * 2; }
            set { _screen_offset.Y = value / 2;  }
        }

        private static float brightness_f = 0.0f;
        public static bool mobile_mode = false;

        private static RenderTarget2D intermediate_target_for_transparent_text = null;

		/// <summary>
		/// Size of the prescaling buffer. get_buffer and set_overscan_safearea_perc read it, so
		/// resize_screen assigns it before either is called.
		/// </summary>
		private static int buffer_res_x;
        private static int buffer_res_y;

        /// <summary>
        /// Transform of the batch opened by prepare_draw_over; it is reset to identity when that
        /// batch ends.
        /// </summary>
        public static Matrix batch_matrix = Matrix.Identity;

        public static Viewport BackViewport { get { return back_viewport; } }

        private static List<SortableGraphicItem> newSprites = new List<SortableGraphicItem>();

        /// <summary>
        /// The getter is the back buffer width minus the black borders, while the setter only
        /// stores _width. init and finalize_init read _width later to size the back buffer and the
        /// prescaling buffer, so assigning width does not change what the getter returns.
        /// </summary>
        public static int width { 
            get
            {
                var _width = Device.PresentationParameters.BackBufferWidth;
                return _width - black_border_w; 
            }
            private set
            {
                _width = value;
            }
        }
        /// <summary>
        /// Same split as width: the getter derives from the back buffer, and the setter stores
        /// _height for init and finalize_init.
        /// </summary>
        public static int height { 
            get
            {
                var _height = Device.PresentationParameters.BackBufferHeight;
                return _height - black_border_h; 
            }
            private set
            {
                _height = value;
            }
        }
        private static int _width = 0;
        private static int _height = 0;


        /// <summary>
        /// Only stores references. Setting the event to null before adding the handler leaves
        /// exactly that one subscriber, even if pre_init runs again after Destroy. It must run
        /// before init, which uses game, Device and Manager.
        /// </summary>
        public static void pre_init(Microsoft.Xna.Framework.Game ingame, GraphicsDevice device, GraphicsDeviceManager manager, bool mobile_mode, Action on_resolution_changed_handler)
        {
            Graphics.mobile_mode = mobile_mode;
            Graphics.game = ingame;
            Graphics.Device = device;
            Graphics.Manager = manager;
            Graphics.resolution_changed_event = null;
            Graphics.resolution_changed_event += on_resolution_changed_handler;
        }
        /// <summary>
        /// Configures timing, fullscreen and the back buffer, builds the prescaling buffer and
        /// standard textures, and then the back viewport. It reads SpriteBatch for the recolor
        /// helper, so that public field must already hold a batch. A second call throws until
        /// Destroy resets initialized.
        /// </summary>
        public static void init()
        {
            if(initialized) throw new InvalidOperationException("Graphics module already initialized");
			initialized = true;
            
            GraphicStates.init();

            game.IsFixedTimeStep = PELRILOR.Base.GraphicSettings.lock_frame_rate;
            if (PELRILOR.Base.GraphicSettings.lock_frame_rate)
            {
                // TimeSpan ticks are 100 ns, so 166666 ticks is about 16.67 ms per fixed update.
                // PresentInterval.Default waits for vertical sync, while Immediate below presents
                // without waiting.
                game.TargetElapsedTime = TimeSpan.FromTicks(166666);
                Device.PresentationParameters.PresentationInterval = PresentInterval.Default;
            } else
            {
                Device.PresentationParameters.PresentationInterval = PresentInterval.Immediate;
            }
            Manager.IsFullScreen = fullscreen;
            // In fullscreen the display mode size replaces whatever CalculateSize stored in
            // _width/_height.
            if (fullscreen)
            {
                width = Device.DisplayMode.Width;
                height = Device.DisplayMode.Height;
            }
            // The product is non-zero only when both dimensions were set. Otherwise the manager
            // keeps its current preferred size.
            if(_height * _width != 0)
            {
                Manager.PreferredBackBufferHeight = _height;
                Manager.PreferredBackBufferWidth = _width;
            }
            MyDebug.WriteLine($"---------- PBBW {Manager.PreferredBackBufferWidth} / PBBH {Manager.PreferredBackBufferHeight} ------------------", MyDebug.LogFlags.General);
            Manager.ApplyChanges();
            // Runs after ApplyChanges so resize_screen sees the final back buffer size when it
            // computes the scale matrices.
            finalize_init();
            
            // autoAdd is switched off around construction and restored afterwards, the same
            // pattern prepareViewports uses for its "Fake" viewports; the back viewport is drawn
            // separately by draw_backTex.
            Viewport.autoAdd = false;

            if (back_viewport != null)
            {
                back_viewport.dispose();
                back_viewport = null;
            }
            back_viewport = new Viewport("back_viewport");
            setup_back_viewport();
            Viewport.autoAdd = true;
            recolorHelper = new RecolorHelper(Device, SpriteBatch);
            MyDebug.WriteLine($"---------- BBW {Device.PresentationParameters.BackBufferWidth} / BBH {Device.PresentationParameters.BackBufferHeight} ------------------", MyDebug.LogFlags.General);
        }

        /// <summary>
        /// Releases the owned textures, the back viewport and both render target pools, and drops
        /// the device references and the event. It also resets initialized, which is what allows
        /// init to run again. Pool entries whose targets have already been collected are skipped
        /// through the IsAlive checks.
        /// </summary>
        public static void Destroy()
        {
            GraphicStates.destroy();
            if (recolorHelper != null) recolorHelper.Dispose();
            if(mono != null) mono.Dispose();
            if(mono_t != null) mono_t.Dispose();
            if (back_viewport != null) back_viewport.dispose();
            if (_prescalingBuffer != null)_prescalingBuffer.Dispose();
            if (h_gradient != null)
            {
                h_gradient.Dispose();
                h_gradient = null;
            }
            if (v_gradient != null)
            {
                v_gradient.Dispose();
                v_gradient = null;
            }
            if (intermediate_target_for_transparent_text != null)
            {
                intermediate_target_for_transparent_text.Dispose();
                intermediate_target_for_transparent_text = null;
            }
            if (buffer_pool != null)
            {
                foreach (var item in buffer_pool)
                {
                    if (item != null && (item.IsAlive && item.Target != null))
                    {
                        var rt = item.Target as RenderTarget2D;
                        if (!rt.IsDisposed)
                        {
                            rt.Dispose();
                        }
                    }
                }
                buffer_pool.Clear();
            }
            back_viewport = null;
            initialized = false;
            mobile_mode = false;

            game = null;
            Device = null;
            Manager = null;
            resolution_changed_event = null;

            // Each queue is drained completely, so pool entries never outlive Destroy, even those
            // whose targets were already disposed elsewhere.
            foreach (var item in renderTargetPool.Values)
            {
                while (item.Count > 0)
                {
                    var rt = item.Dequeue().renderTargetWr;
                    if (rt != null && (rt.IsAlive && rt.Target != null))
                    {
                        var r_t = rt.Target as RenderTarget2D;
                        if (!r_t.IsDisposed)
                        {
                            r_t.Dispose();
                        }
                    }
                }
            }

            renderTargetPool.Clear();
        }

        /// <summary>
        /// Derives the back viewport's zoom and offsets from the window size and overscan. Example:
        /// window 1280x720 at overscan 100 gives zoom 720/1080 ≈ 0.667 and delta = (1-0.667)/0.667
        /// = 0.5. Then ox = 320 + (1920·0.667 − 1280)/(2·0.667) ≈ 320 + 0 = 320, and oy = 0.5·720/2
        /// = 180.
        /// </summary>
        public static void setup_back_viewport()
        {
            if (back_viewport == null) return;
            MyDebug.WriteLine("------------------------------------", MyDebug.LogFlags.General);
            MyDebug.WriteLine( PELRILOR.Base.GraphicSettings.DebugDescription(), MyDebug.LogFlags.General);
            back_viewport.stencil_state = DepthStencilState.None;
            back_viewport.zoom = PELRILOR.Base.GraphicSettings.window_height / 1080.0f * PELRILOR.Base.GraphicSettings.overscan / 100.0f;
            var delta = ((1.0f - back_viewport.zoom) / (back_viewport.zoom));
            back_viewport.ox = (int) ((delta * PELRILOR.Base.GraphicSettings.window_width) / 2) + (int)((1920.0f * back_viewport.zoom - PELRILOR.Base.GraphicSettings.window_width) / (2.0f * back_viewport.zoom));
            // At overscan 100, 1080·zoom equals window_height exactly, so the extra vertical
            // centering term would be zero. The branch only adds it when overscan changes the
            // zoom.
            if (PELRILOR.Base.GraphicSettings.overscan != 100.0f)
                back_viewport.oy = (int)((delta * PELRILOR.Base.GraphicSettings.window_height) / 2) + (int)((1080.0f * back_viewport.zoom - PELRILOR.Base.GraphicSettings.window_height) / (2.0f * back_viewport.zoom));
            else
                back_viewport.oy = (int)((delta * PELRILOR.Base.GraphicSettings.window_height) / 2);
            back_viewport.auto_dispose = false;
            back_viewport.is_screen_space = true;
            back_viewport.width = PELRILOR.Base.GraphicSettings.window_width;
            back_viewport.height = PELRILOR.Base.GraphicSettings.window_height;
            // Clips drawing to the whole window area, starting at the origin.
            back_viewport.clip_viewport = new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, PELRILOR.Base.GraphicSettings.window_width, PELRILOR.Base.GraphicSettings.window_height);
            MyDebug.WriteLine("------------------------------------", MyDebug.LogFlags.General);
            MyDebug.WriteLine(
                $"ox:{back_viewport.ox}\n"+
                $"oy:{back_viewport.oy}\n"+
                $"zoom:{back_viewport.zoom}\n"+
                $"width:{back_viewport.width}\n"+
                $"height:{back_viewport.height}",
                MyDebug.LogFlags.General);
            MyDebug.WriteLine("------------------------------------", MyDebug.LogFlags.General);

        }

        /// <summary>
        /// Chooses the render size. On non-Xbox platforms with settings, it starts from the client
        /// size and adopts the saved window size only if that fits on the display. Otherwise it
        /// fixes the minimum at 960x540, reshapes the resolution list to the desktop aspect ratio,
        /// and uses the minimum stretched to that aspect.
        /// </summary>
        public static void CalculateSize(GameWindow window, GraphicsDevice device, WindowSettings settings)
        {
            int desktop_w, desktop_h;
            get_main_buffer_size(window, out desktop_w, out desktop_h);
            //origin mode
            if (settings!=null&&!PELRILOR.Base.GraphicSettings.IsXbox)
            {
                width = desktop_w;
                height = desktop_h;
                // If either saved dimension is below its minimum, both are replaced by the minimum
                // pair, so the aspect ratio of a too-small setting is not kept.
                if (settings.width < GraphicSettings.minimum_render_width || settings.height < GraphicSettings.minimum_render_height)
                {
                    settings.width = GraphicSettings.minimum_render_width;
                    settings.height = GraphicSettings.minimum_render_height;
                }
                //check for overscan
                var display = new Rectangle(0, 0, device.DisplayMode.Width, device.DisplayMode.Height);

                // The saved size is used only when the window, placed at its saved position, ends
                // inside the display mode; otherwise the client size set above stays.
                if (settings.width + settings.position.X <= display.Width && settings.height + settings.position.Y <= display.Height)
                {
                    width = settings.width;
                    height = settings.height;
                }

                fullscreen = settings.FullScreen;

                return;
            }
            GraphicSettings.minimum_render_width = 960;
            GraphicSettings.minimum_render_height = 540;

            // The comparison below picks the axis that is scaled up less. Example: desktop
            // 1920x1200 gives hprop 2.22 > wprop 2.0, so width stays 960 and height becomes
            // (int)(960/1.6) = 600. A 2560x1080 desktop gives hprop 2.0 < wprop 2.67, so height
            // stays 540 and width becomes (int)(540·2.37) = 1280.
            float hprop = (float)desktop_h / GraphicSettings.minimum_render_height;
            float wprop = (float)desktop_w / GraphicSettings.minimum_render_width;
            float screen_prop = (float)desktop_w / desktop_h;
            int res_w = GraphicSettings.minimum_render_width;
            int res_h = GraphicSettings.minimum_render_height;
            if (hprop > wprop)
            {
                for (int i = 0; i < GraphicSettings.resolutions.Length; ++i)
                {
                    GraphicSettings.resolutions[i] = new Point(GraphicSettings.original_resolutions[i].X, (int)(GraphicSettings.original_resolutions[i].X / screen_prop));
                }
                res_h = (int)(GraphicSettings.minimum_render_width / screen_prop);
            }
            else
            {
                for (int i = 0; i < GraphicSettings.resolutions.Length; ++i)
                {
                    GraphicSettings.resolutions[i] = new Point((int)(GraphicSettings.original_resolutions[i].Y * screen_prop), GraphicSettings.original_resolutions[i].Y);
                }
                res_w = (int)(GraphicSettings.minimum_render_height * screen_prop);

            }
            width = res_w;
            height = res_h;
            if (PELRILOR.Base.GraphicSettings.IsXbox)
            {
                fullscreen = true;
                fullscreen = true;
            }
        }

        /// <summary>
        /// Counts live pooled targets and totals the pixels in use and pooled, in whole megapixels
        /// by integer division. Example: one 1920x1080 target has 2,073,600 pixels and reports 2.
        /// </summary>
        public static string makeRenderTargetDebugInfo()
        {
            int RenderTargetsInPool = renderTargetPool.Sum(x => x.Value.Count(y => y.renderTargetWr.IsAlive));
            long totalPixelsPooled = renderTargetPool.SelectMany(x => x.Value.Where(y => y.renderTargetWr.IsAlive).Select(z => (RenderTarget2D)z.renderTargetWr.Target)).Sum(x => (long)(x.Width * x.Height));
            long totalPixelsInUsage = renderTargetsInUsage.Sum(x => (long)(x.Width * x.Height));

            return $"Total Rendertargets Used:{renderTargetsInUsage.Count} TotalMPixels:{totalPixelsInUsage / (1000*1000)}\n" +
                   $"Rendertargets Pooled:{RenderTargetsInPool} TotalMPixels:{totalPixelsPooled / (1000 * 1000)}";
        }


        /// <summary>
        /// Uses the window's client area, not the display mode, as the size of the main buffer.
        /// </summary>
        private static void get_main_buffer_size(GameWindow window, out int width_buffer, out int height_buffer)
        {
            width_buffer = window.ClientBounds.Width;
            height_buffer = window.ClientBounds.Height;
        }
        /// <summary>
        /// In non-scaled mode the render size follows the window; otherwise the buffer is built at
        /// the _width/_height last stored through the width/height setters, and the resize is
        /// forced so a buffer is always created.
        /// </summary>
        public static void finalize_init()
        {
            if (NonScaledMode)
            {
                SetNonscaled();
            } else
            {
                resize_screen(_width, _height, true);
            }
            CreateStandardTextures();
        }

        /// <summary>
        /// Returns false and does nothing more when a buffer already exists at the requested size
        /// and forced is false. Otherwise it replaces the buffer, recomputes the scale matrices and
        /// screen offset, disposes every Viewport in the master list, and fires ScreenResized
        /// before resetting the back viewport. The window size is always copied into
        /// GraphicSettings first, even on the early return.
        /// </summary>
        public static bool resize_screen(int res_x, int res_y, bool forced)
        {
            int backbuffer_w, backbuffer_h;
            get_main_buffer_size(window, out backbuffer_w, out backbuffer_h);
            PELRILOR.Base.GraphicSettings.window_width = backbuffer_w;
            PELRILOR.Base.GraphicSettings.window_height = backbuffer_h;
            if (_prescalingBuffer != null && saved_issued_size_x == res_x && saved_issued_size_y == res_y && !forced)
            {
                return false;
            }
            MyDebug.WriteLine($" - resize_screen(res_x={res_x}, res_y={res_y}, forced={forced}) -", MyDebug.LogFlags.General);
            saved_issued_size_x = res_x;
            saved_issued_size_y = res_y;

            // get_buffer sizes its result from buffer_res_x/y, so these must be set before the
            // next call.
            buffer_res_x = res_x;
            buffer_res_y = res_y;

            var old_buffer = _prescalingBuffer;
            _prescalingBuffer = get_buffer("resize_screen");
            SetRenderTarget(_prescalingBuffer); 
            // A buffer reused from buffer_pool still holds old pixels, so it is cleared to
            // transparent before use.
            Device.Clear(Color.Transparent);
            restoreRenderTarget();
            // The old buffer is queued only after the new one was taken, so get_buffer cannot hand
            // the same buffer straight back.
            free_buffer(old_buffer);

            var window_w = Device.PresentationParameters.BackBufferWidth;
            var window_h = Device.PresentationParameters.BackBufferHeight;
            MyDebug.WriteLine($" - BBW : {window_w}", MyDebug.LogFlags.General);
            MyDebug.WriteLine($" - BBH : {window_h}", MyDebug.LogFlags.General);
            float new_scale = 1.0f;
            // Mobile uses an aspect-preserving fit that is centered. Example: window 1280x800,
            // render 960x540 gives scale min(1.333, 1.481) = 1.333, a scaled size of 1280x720, and
            // a translation of (0, 40).
            if (mobile_mode)
            {
                new_scale = Math.Min( (float)window_w / res_x, (float)window_h / res_y);
                var translation = new Vector3((window_w - (int)(new_scale * res_x))/2, (window_h - (int)(new_scale * res_y))/2, 0);
                bufferScaleMatrix = Matrix.CreateScale(new_scale, new_scale, 1.0f);
                bufferTransformMatrix = bufferScaleMatrix * Matrix.CreateTranslation(translation);
            } else
            {
                // Desktop uses the same fit reduced by overscan percent, and
                // set_overscan_safearea_perc builds the actual matrices from buffer_res.
                new_scale = Math.Min( (float)window_w / buffer_res_x * PELRILOR.Base.GraphicSettings.overscan / 100.0f, (float)window_h / buffer_res_y * PELRILOR.Base.GraphicSettings.overscan / 100.0f);
                set_overscan_safearea_perc(PELRILOR.Base.GraphicSettings.overscan);
            }
            PELRILOR.Base.GraphicSettings.current_render_scale = new_scale;
            // The inverse maps window pixels back into buffer coordinates;
            // window_to_game_transform exposes that same matrix.
            bufferTransformMatrix_Inverted = Matrix.Invert(bufferTransformMatrix);
            window_to_game_transform = bufferTransformMatrix_Inverted;
            // The offset may be fractional or negative. Example: window 1921 wide, render 1280
            // gives 320.5; the border getter truncates it to 320·2 = 640, so width then returns
            // 1281.
            _screen_offset = new Vector2(window_w - res_x, window_h - res_y)/2.0f;

            // Only Viewport items are disposed; loose sprites are simply dropped when the list is
            // replaced, so items added later through addItem start in a fresh list.
            if (viewportsNorphanedSprites != null)
            {
                foreach (var item in viewportsNorphanedSprites.ToArray())
                {
                    if (!item.disposed && item is PELRILOR.Drawing.Viewport)
                    {
                        item.dispose();
                    }
                }
            }
            viewportsNorphanedSprites = new List<SortableGraphicItem>();
            ScreenResized?.Invoke();
            setup_back_viewport();
            return true;
        }

        /// <summary>
        /// Fills a row-major color array where pixel (h, v) sits at index h + v·size_x, uploads it
        /// to a new texture, and writes it to filename plus ".png".
        /// </summary>
        public static void MapToPng(Func<int, int, Color> transformation, int size_x, int size_y, string filename)
        {
            var buffer = new Color[size_x * size_y];
	        for(int h = 0; h < size_x; ++h)
            {
                for(int v = 0; v < size_y; ++v)
                {
                    buffer[h + v * size_x] = transformation(h, v);
                }
            }
            var t = new Texture2D(Device, size_x, size_y);
            t.SetData(buffer);
            using (var memoryStream = File.OpenWrite(filename + ".png"))
            {
                // transform the Texture2D to PNG and save it on the disk
                t.SaveAsPng(memoryStream, t.Width, t.Height);
            }
        }

        /// <summary>
        /// Disposes every live pooled target and empties the pool under a lock on the dictionary.
        /// Targets currently handed out are not affected and can still be released later.
        /// </summary>
        public static void ClearCache()
        {
            lock (renderTargetPool)
            {
                foreach (var item in renderTargetPool.Values)
                {
                    foreach (var rt_item in item)
                    {
                        if (rt_item.renderTargetWr.IsAlive)
                        {
                            var rt = rt_item.renderTargetWr.Target as RenderTarget2D;
                            if (!rt.IsDisposed)
                            {
                                rt.Dispose();
                            }
                        }
                    }
                }
                renderTargetPool.Clear();
            }
        }

        /// <summary>
        /// Makes the render size equal the client size. Because the resize is forced, resize_screen
        /// always returns true here, so the resolution event and the back viewport setup always
        /// run.
        /// </summary>
        public static void SetNonscaled()
        {
            NonScaledMode = true;
            int width_buffer, height_buffer;
            get_main_buffer_size(window, out width_buffer, out height_buffer);
            PELRILOR.Base.GraphicSettings.window_width = width_buffer;
            PELRILOR.Base.GraphicSettings.window_height = height_buffer;
            int res_x = PELRILOR.Base.GraphicSettings.window_width;
            int res_y = PELRILOR.Base.GraphicSettings.window_height;
            width = res_x;
            height = res_y;
            PELRILOR.Base.GraphicSettings.apply_render_size(res_x, res_y);
            bool forced = resize_screen(res_x, res_y, true);
            if (forced)
            {
                resolution_changed_event?.Invoke();
                setup_back_viewport();
            }
        }

        /// <summary>
        /// Not forced, so it returns false without side effects when the size is unchanged and a
        /// buffer exists. On a real change it also purges buffer_pool, whose buffers all have the
        /// old size, before firing the resolution event.
        /// </summary>
        public static bool SetScaled(int w, int h)
        {
            NonScaledMode = false;
            int width_buffer, height_buffer;
            get_main_buffer_size(window, out width_buffer, out height_buffer);
            PELRILOR.Base.GraphicSettings.window_width = width_buffer;
            PELRILOR.Base.GraphicSettings.window_height = height_buffer;
            width = w;
            height = h;
            GraphicSettings.apply_render_size(w, h);
            bool forced = resize_screen(w, h, false);
            if (forced)
            {
                purge_buffers();
                resolution_changed_event?.Invoke();
                setup_back_viewport();
            }
            return forced;
        }



        public static RenderTarget2D pool_rendertarget(int width, int height, bool clear = false)
        {
            return pool_rendertarget(width, height, DepthFormat.None, null, clear);
        }

        /// <summary>
        /// Dequeues entries for the exact (size, depth) key until one holds a live, undisposed
        /// target; dead entries met on the way are discarded. If none is found, it creates a new
        /// PreserveContents target named like "RT (256x128) [42]". Width or height ≤ 0 throws. Each
        /// returned target is recorded as in use and should go back through release_rendertarget.
        /// </summary>
        public static RenderTarget2D pool_rendertarget(int width, int height, DepthFormat depthFormat, string name = null, bool clear = false)
        {
            if(width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }
            if(height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }
            RenderTarget2D ret = null;
            Queue<RenderTargetPoolItem> poolItem = null;
            var key = new Point3(width, height,(int) depthFormat);
            renderTargetPool.TryGetValue(key, out poolItem);
            if (poolItem != null)
            {
                while (poolItem.Count > 0)
                {
                    var item = poolItem.Dequeue();
                    if (item.renderTargetWr.IsAlive)
                    {
                        var rt = item.renderTargetWr.Target as RenderTarget2D;
                        if (rt != null && !rt.IsDisposed)
                        {
                            ((RenderTargetTag)rt.Tag).InPool = false;
                            ret = rt;
                            if (clear)
                            {
                                ClearAndSetRenderTarget(ret, Color.Transparent);
                                restoreRenderTarget();
                            }
                            break;
                        }
                    }
                }
            }
            if (ret == null)
            {
                try
                {
                    // PreserveContents keeps a target's pixels when another target is bound in
                    // between, which the save/restore and draw-over code here relies on.
                    ret = new RenderTarget2D(Device, width, height, false, SurfaceFormat.Color, depthFormat, PELRILOR.Base.GraphicSettings.RenderTargetMultisampleCount, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.PreserveContents);  
                    name = name ?? "RT";
                    if (depthFormat != DepthFormat.None)
                    {
                        ret.Name = $"{name} ({width}x{height}x{depthFormat}) [{incremental++}]";
                    } else
                    {
                        ret.Name = $"{name} ({width}x{height}) [{incremental++}]";
                    }
                    if (clear) //only clear if no other overload was hit before (this prevents double-clears)
                    {
                        ClearAndSetRenderTarget(ret, Color.Transparent);
                        restoreRenderTarget();
                    }
                    ret.Tag = new RenderTargetTag();
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(e);
                    throw e;
                }
            }
            renderTargetsInUsage.Add(ret);


            return ret;
        }

        /// <summary>
        /// Hands every live, undisposed buffer in buffer_pool to MC.Dispose and empties the queue;
        /// entries whose targets were collected are just dropped.
        /// </summary>
        public static void purge_buffers()
        {
            foreach (var item in buffer_pool.ToArray())
            {
                if (item.IsAlive)
                {
                    var rt = item.Target as RenderTarget2D;
                    if (!rt.IsDisposed)
                    {
                        MC.Dispose(rt, true);
                    }
                }
            }
            buffer_pool.Clear();
        }

        /// <summary>
        /// Untagged targets, or those with CantPool set (including one already in the pool), go to
        /// MC.Dispose and are not enqueued. Calls from other threads are only recorded and are
        /// pooled by the next update_internal, keeping pool changes on the UI thread.
        /// </summary>
        public static void release_rendertarget(RenderTarget2D item)
        {
            var tag = item.Tag as RenderTargetTag;
            if(tag == null || tag.CantPool)
            {
                MC.Dispose(item, true);
                return;
            }

            if (!TaskSupport.IsUIThread())
            {
                lock (renderTargetsToReleaseNextUpdate)
                {
                    renderTargetsToReleaseNextUpdate.Add(item);
                }
                return;
            }

            releaseToPoolInternal(item);
        }

        /// <summary>
        /// Removes the target from the in-use list and makes sure a queue exists for its key. The
        /// target is enqueued only if MC.send_to_pool accepts it; otherwise it is disposed. The tag
        /// is non-null here because both callers come through release_rendertarget's tag check.
        /// </summary>
        private static void releaseToPoolInternal(RenderTarget2D item)
        {
            var tag = item.Tag as RenderTargetTag;
            renderTargetsInUsage.Remove(item);

            Queue<RenderTargetPoolItem> poolItem = null;
            var key = new Point3(item.Width, item.Height, (int)item.DepthStencilFormat);
            if (!renderTargetPool.TryGetValue(key, out poolItem))
            {
                poolItem = new Queue<RenderTargetPoolItem>();
                renderTargetPool[key] = poolItem;
            }

            if (!MC.send_to_pool(item))
            {
                item.Dispose();
                return;
            }
            if (item == null) { System.Diagnostics.Debugger.Break(); return; }
            poolItem.Enqueue(new RenderTargetPoolItem(item));
            tag.InPool = true;
        }

        public static bool busy { get { return procedure_stack.Count > 0; } }
        /// <summary>
        /// Steps the top procedure once. If that procedure is still running, update returns at
        /// once, so update_internal is called only by the procedure itself that frame. A finished
        /// procedure is popped only if it pushed nothing new; otherwise the newer one is stepped
        /// next and the old one is popped when it is on top again. With no procedures left,
        /// update_internal runs directly.
        /// </summary>
        public static void update()
        {
            while (procedure_stack.Count > 0)
            {
                var counter = procedure_stack.Count;
                var item = procedure_stack.Peek();
                var result = item.MoveNext();
                if (result)
                {
                    return;
                }
                else if (counter == procedure_stack.Count) // removed the 'otherwise' because it was already on top
                {
                    procedure_stack.Pop();
                }
            }

            update_internal();
        }
        private static void update_internal()
        {

            // The count check outside the lock only skips locking on the common empty case.
            // Targets disposed since they were queued are skipped rather than pooled.
            if (renderTargetsToReleaseNextUpdate.Count > 0)
            {
                lock (renderTargetsToReleaseNextUpdate)
                {
                    foreach (var item in renderTargetsToReleaseNextUpdate)
                    {
                        if (!item.IsDisposed)
                        {
                            releaseToPoolInternal(item);
                        }
                    }
                    renderTargetsToReleaseNextUpdate.Clear();
                }
            }
            if (_fadingIn || _fadingOut)
            {
                if (_fadingOut)
                {
                    // Fade-out counts fadeTimer down from the length. With a length of 4,
                    // brightness goes 0.75, 0.5, 0.25, 0; on reaching 0 the flag clears and the
                    // frozen screen returns to buffer_pool.
                    fadeTimer--;
                    if (fadeTimer == 0)
                    {
                        _fadingOut = false;
                        free_buffer(frozen_screen);
                        frozen_screen = null;
                    }
                    brightness_f = MathHelper.Lerp(0.0f, 1.0f, (float)fadeTimer / fadeLenght);
                    return;
                }
                //draw and fade in
                else if (_fadingIn)
                {
                    // Fade-in counts up from 0. With a length of 4, brightness goes 0.25, 0.5,
                    // 0.75, 1.0, and the flag clears when the timer equals the length.
                    fadeTimer++;
                    if (fadeTimer == fadeLenght)
                    {
                        _fadingIn = false;
                        free_buffer(frozen_screen);
                        frozen_screen = null;
                    }
                    brightness_f = MathHelper.Lerp(0.0f, 1.0f, (float)fadeTimer / fadeLenght);
                    return;
                }
            }
            else if (_transitioning)
            {
                // Brightness equals transitionTimer / transitionDuration. With a duration of 10,
                // the update sets 0.0, 0.1, … 1.0 over eleven calls, and on the twelfth call the
                // transition ends, brightness stays at 1, and the frozen screen is released.
                if (transitionTimer > transitionDuration)
                {
                    _transitioning = false;
                    brightness_f = 1.0f;
                    transitionEffectTexture = null;
                    free_buffer(frozen_screen);
                    frozen_screen = null;
                    return;
                }
                brightness_f = 1.0f - (float)(transitionDuration - transitionTimer) / transitionDuration;
                transitionTimer++;
            }
        }
         
        
        /// <summary>
        /// Captures the current prescaling buffer, optionally with the back viewport drawn
        /// underneath, into a fresh frozen_screen, which fade-out and transitions display. It does
        /// nothing while destroying, before init, or when no buffer exists yet. The previous frozen
        /// screen goes back to buffer_pool first.
        /// </summary>
        public static void freeze(string filename = null)
        {
            if (destroying) return;
            if (!initialized) return;
            if (_prescalingBuffer == null) return;
            free_buffer(frozen_screen);
            frozen_screen = get_buffer("freeze");            
            ClearAndSetRenderTarget(frozen_screen, Color.Black);
            if (back_viewport_enabled)
            {
                var zoom_fix = back_viewport.zoom;
                var ox_fix = back_viewport.ox;
                var oy_fix = back_viewport.oy;
                // The back viewport is drawn with offsets computed from the render size, not the
                // window size, and its own zoom/ox/oy are restored right after drawing.
                back_viewport.zoom = PELRILOR.Base.GraphicSettings.render_height / 1080.0f * PELRILOR.Base.GraphicSettings.overscan / 100.0f;
                var delta = ((1.0f - back_viewport.zoom) / (back_viewport.zoom));
                back_viewport.ox = (int)((delta * PELRILOR.Base.GraphicSettings.window_width) / 2) + (int)((1920.0f * back_viewport.zoom - PELRILOR.Base.GraphicSettings.render_width) / (2.0f * back_viewport.zoom));
                if (PELRILOR.Base.GraphicSettings.overscan != 100.0f)
                    back_viewport.oy = (int)((delta * PELRILOR.Base.GraphicSettings.window_height) / 2) + (int)((1080.0f * back_viewport.zoom - PELRILOR.Base.GraphicSettings.render_height) / (2.0f));
                else
                back_viewport.oy = (int)((delta * PELRILOR.Base.GraphicSettings.window_height) / 2);
                back_viewport.draw_to_screen();
                back_viewport.zoom = zoom_fix;
                back_viewport.ox = ox_fix;
                back_viewport.oy = oy_fix;
            }
            SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred);
            // Draws the buffer unscaled at the origin, so the frozen image has buffer coordinates
            // like the prescaling buffer.
            SpriteBatch.Draw(_prescalingBuffer, Vector2.Zero, Color.White);
            SpriteBatch.End();
            restoreRenderTarget();
            if (filename != null)
            {
                frozen_screen.SavePngShort(filename, false, ApplicationSettings.GetFileManagerFor(FileUsageContext.ApplicationOutput), false, default(Rectangle));
            }
        }

        /// <summary>
        /// Hands the current prescaling buffer to a Bitmap and swaps in another buffer, so the next
        /// frame cannot overwrite the snapshot. The previous snapshot goes back to buffer_pool, and
        /// it returns null while destroying.
        /// </summary>
        public static Bitmap snap_to_bitmap()
        {
            if (destroying) return null;
            free_buffer(last_snapped_screen);
            last_snapped_screen = _prescalingBuffer;
            _prescalingBuffer = get_buffer("snap_to_bitmap");
            return new Bitmap(last_snapped_screen);
        }

        /// <summary>
        /// Reuses the first live, undisposed buffer of exactly buffer_res size from buffer_pool.
        /// Live buffers of another size met on the way are passed to MC.Dispose, and collected or
        /// disposed ones are skipped. Only when the pool runs dry does it take a new target with a
        /// 16-bit depth buffer from pool_rendertarget.
        /// </summary>
        private static RenderTarget2D get_buffer(string context)
        {
            var name = $"Buffer {context} {buffer_res_x}x{buffer_res_y} [{incremental++}]";
            while (buffer_pool.Count > 0)
            {
                var wr = buffer_pool.Dequeue();
                if (wr.IsAlive)
                {
                    var buffer = (RenderTarget2D)wr.Target;
                    if (buffer.IsDisposed)
                    {
                        continue;
                    }
                    if (buffer.Width == buffer_res_x && buffer.Height == buffer_res_y)
                    {
                        return buffer;
                    }
                    else
                    {
                        MC.Dispose(buffer, true);
                    }
                }
            }

            var ret = pool_rendertarget(buffer_res_x, buffer_res_y, DepthFormat.Depth16, null, false);

            return ret;
        }

        /// <summary>
        /// Null is ignored. The buffer is held only weakly, so it may be collected before
        /// get_buffer looks at it again.
        /// </summary>
        private static void free_buffer(RenderTarget2D buffer)
        {
            if (buffer != null)
            {
                buffer_pool.Enqueue(new WeakReference(buffer));
            }
        }

        /// <summary>
        /// Redraws every current viewport into the prescaling buffer with the gray tone zeroed,
        /// then restores each viewport's gray value. It draws allViewports as they stand, without
        /// calling prepareViewports.
        /// </summary>
        public static void DrawDepthSafe()
        {
            ClearAndSetRenderTarget(_prescalingBuffer, ClearColor);
            foreach (var item in allViewports)
            {
                float backup = item.tone.gray;
                item.tone.gray = 0.0f;
                item.draw_to_screen();
                item.tone.gray = backup;
            }
        }

        /// <summary>
        /// Renders the scene into the prescaling buffer and then composites it onto the back buffer
        /// through bufferTransformMatrix in one of four modes: fading in, fading out, transitioning
        /// with a frozen screen, or plain. Each mode ends with a second batch for postScalingDraw
        /// in the same transform.
        /// </summary>
        public static void Draw()
        {
            if (_prescalingBuffer == null)
            {
                _prescalingBuffer = get_buffer("draw");
            }
            Draw_internal(_prescalingBuffer);
            Graphics.SetRenderTarget(null);
            if (_fadingIn)
            {
                if (back_viewport_enabled)
                {
                    draw_backTex();
                    SpriteBatch.Begin(sortMode: SpriteSortMode.Immediate, samplerState: GraphicSettings.scalingSampler, transformMatrix: bufferTransformMatrix);
                    SpriteBatch.Draw(_prescalingBuffer, Vector2.Zero, Color.White);
                    // The black overlay's alpha is 255 minus brightness, so it hides the frame
                    // fully at brightness 0 and vanishes at 255.
                    SpriteBatch.Draw(mono, new Rectangle(0, 0, PELRILOR.Base.GraphicSettings.render_width, PELRILOR.Base.GraphicSettings.render_height), (Color)new PELRILOR.Base.Color(0f, 0f, 0f, (float)(255 - brightness)));
                    SpriteBatch.End();
                } else
                {
                    draw_backTex();
                    SpriteBatch.Begin(sortMode: SpriteSortMode.Immediate, samplerState: GraphicSettings.scalingSampler, transformMatrix: bufferTransformMatrix);
                    // All four channels scale together with brightness, so under the default
                    // premultiplied AlphaBlend the frame fades toward whatever was drawn beneath
                    // it.
                    SpriteBatch.Draw(_prescalingBuffer, Vector2.Zero, (Color)new PELRILOR.Base.Color((float)brightness, (float)brightness, (float)brightness, (float)brightness));
                    SpriteBatch.End();
                }
                SpriteBatch.Begin(SpriteSortMode.Deferred, blendState: null, samplerState: SamplerState.AnisotropicClamp, transformMatrix: bufferTransformMatrix);
                postScalingDraw?.Invoke(SpriteBatch);
                SpriteBatch.End();
            }
            else if (_fadingOut)
            {
                draw_backTex();
                SpriteBatch.Begin(sortMode: SpriteSortMode.Immediate, samplerState: GraphicSettings.scalingSampler, transformMatrix: bufferTransformMatrix);
                if (frozen_screen != null)
                {
                    SpriteBatch.Draw(frozen_screen, Vector2.Zero, Color.White);
                }
                SpriteBatch.Draw(mono, new Rectangle(0, 0, PELRILOR.Base.GraphicSettings.render_width, PELRILOR.Base.GraphicSettings.render_height), (Color)new PELRILOR.Base.Color(0f, 0f, 0f, (float)(255 - brightness)));
                SpriteBatch.End();
                SpriteBatch.Begin(SpriteSortMode.Deferred, blendState: null, samplerState: SamplerState.AnisotropicClamp, transformMatrix: bufferTransformMatrix);
                postScalingDraw?.Invoke(SpriteBatch);
                SpriteBatch.End();
            }
            else if (_transitioning && frozen_screen != null)
            {
                draw_backTex();
                SpriteBatch.Begin(sortMode: SpriteSortMode.Immediate, samplerState: GraphicSettings.scalingSampler, transformMatrix: bufferTransformMatrix);
                if (frozen_screen != null)
                {
                    // Scales the frozen image to the current render height. Example: a 540-high
                    // frozen image under a 1080-high render is drawn at scale 2.
                    var scale = (float)PELRILOR.Base.GraphicSettings.render_height / frozen_screen.Height;
                    SpriteBatch.Draw(frozen_screen, Vector2.Zero, null, Color.White, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 0.0f);
                }
                SpriteBatch.Draw(_prescalingBuffer, Vector2.Zero, (Color)new PELRILOR.Base.Color((float)brightness, (float)brightness, (float)brightness, (float)brightness));
                SpriteBatch.End();
                SpriteBatch.Begin(SpriteSortMode.Deferred, blendState: null, samplerState: SamplerState.AnisotropicClamp, transformMatrix: bufferTransformMatrix);
                postScalingDraw?.Invoke(SpriteBatch);
                SpriteBatch.End();
            } else
            {
                draw_backTex();
                SpriteBatch.Begin(sortMode: SpriteSortMode.Immediate, samplerState: GraphicSettings.scalingSampler, transformMatrix: bufferTransformMatrix);
                if (frozen_screen != null)
                {
                    SpriteBatch.Draw(frozen_screen, Vector2.Zero, Color.White);
                }
                SpriteBatch.Draw(_prescalingBuffer, Vector2.Zero, Color.White);
                SpriteBatch.End();
                SpriteBatch.Begin(SpriteSortMode.Deferred, blendState: null, samplerState: SamplerState.AnisotropicClamp, transformMatrix: bufferTransformMatrix);
                postScalingDraw?.Invoke(SpriteBatch);
                SpriteBatch.End();
            }
            GraphicSettings.draw_frame_count++;
        }
        
        /// <summary>
        /// Draws the back viewport onto the back buffer and then masks everything outside its
        /// central area, but only when back_viewport_enabled is set.
        /// </summary>
        private static void draw_backTex()
        {
            if (back_viewport_enabled)
            {
                back_viewport.draw_to_screen();
                draw_back_viewport_blinding_rect(back_viewport, Color.Black);
            }
        }

        /// <summary>
        /// Masks the window outside a centered 1920·zoom by 1080·zoom area with four bars. Example:
        /// window 1920x1080 and zoom 0.5 give 480-wide bars left and right, a top bar at x 480, y
        /// −2 that is 960x274, and a bottom bar from y 810 that is 272 high. The 2–4 pixel extras
        /// make the bars overlap the edges.
        /// </summary>
        private static void draw_back_viewport_blinding_rect(Viewport bv, Color color)
        {
            int x = 0;
            int y = 0;
            int cut_w = (int)((1920 * bv.zoom) / 2);
            int cut_h = (int)((1080 * bv.zoom) / 2);
            int window_middle_x = PELRILOR.Base.GraphicSettings.window_width / 2;
            int window_middle_y = PELRILOR.Base.GraphicSettings.window_height / 2;
            int cut_x = window_middle_x + cut_w;
            int cut_y = window_middle_y + cut_h;
            SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred);
            //left
            SpriteBatch.Draw(mono, new Rectangle(x, y, (window_middle_x - cut_w), PELRILOR.Base.GraphicSettings.window_height), color);
            //top
            SpriteBatch.Draw(mono, new Rectangle(x + (window_middle_x - cut_w), y - 2, 2 * cut_w, window_middle_y - cut_h + 4), color);
            //right
            SpriteBatch.Draw(mono, new Rectangle(cut_x, y, (window_middle_x - cut_w), PELRILOR.Base.GraphicSettings.window_height), color);
            //bot
            SpriteBatch.Draw(mono, new Rectangle(x + (window_middle_x - cut_w), cut_y, 2 * cut_w, window_middle_y - cut_h + 2), color);
            SpriteBatch.End();
        }


        /// <summary>
        /// Groups and prepares the viewports first, then clears the target to ClearColor and draws
        /// each viewport in allViewports order.
        /// </summary>
        private static void Draw_internal(RenderTarget2D rt)
        {
            prepareViewports();

            Device.SetRenderTarget(null);
            ClearAndSetRenderTarget(rt, ClearColor);
            int c = 0;
            foreach (var item in allViewports)
            {
                item.draw_to_screen();
                c++;
            }
        }

        /// <summary>
        /// Merges newly added items and, when anything changed, sorts the master list and rebuilds
        /// allViewports. Each real Viewport is its own entry, and runs of loose items are wrapped
        /// in "Fake" viewports that take the z of their first item. A run ends at a Viewport or
        /// when a Window is followed by a non-Window. Example: sorted A, B, viewport V, window W,
        /// sprite C gives Fake{A,B}, V, Fake{W}, Fake{C}.
        /// </summary>
        private static void prepareViewports()
        {
            if (newSprites.Count > 0)
            {
                viewportsNorphanedSprites.AddRange(newSprites);
                newSprites.Clear();
                allSpritesChanged = true;
            }
            if (allSpritesChanged)
            {
                viewportsNorphanedSprites.Sort();
                allViewports.Clear();
                Viewport viewport = null;
                SortableGraphicItem prev = null;
                foreach (var item_n in viewportsNorphanedSprites)
                {
                    if (item_n is Viewport)
                    {
                        if (viewport != null)
                        {
                            allViewports.Add(viewport);
                            viewport = null;
                        }
                        allViewports.Add(item_n as Viewport);
                    }
                    else
                    {
                        // prev is updated only for non-Viewport items, so this Window check
                        // compares against the last loose item even across real viewports.
                        if (prev is Window && !(item_n is Window))
                        {
                            if (viewport != null)
                            {
                                allViewports.Add(viewport);
                                viewport = null;
                            }
                            viewport = null;
                        }
                        if (viewport == null)
                        {
                            Viewport.autoAdd = false;
                            viewport = new Viewport("Fake");
                            Viewport.autoAdd = true;
                            viewport.z = item_n.z;
                        }
                        viewport.Add(item_n);
                        prev = item_n;
                    }
                }
                if (viewport != null)
                {
                    allViewports.Add(viewport);
                    viewport = null;
                }
                allSpritesChanged = false;
            }

            // For each flagged sprite without a viewport, the last group whose z is not above the
            // sprite's z re-sorts it if the sprite belongs there. Otherwise the whole grouping is
            // rebuilt once by recursion; clearing the list first keeps that recursion from
            // repeating.
            if (sprites_with_invalid_sorting.Count > 0)
            {
                foreach (var sprite in sprites_with_invalid_sorting)
                {
                    if (sprite.viewport == null)
                    {
                        var vp = allViewports.FindLast(x => x.z <= sprite.z);
                        if (vp != null && vp.Contains(sprite))
                        {
                            vp.invalidate_sprite_sorting(sprite);
                        }
                        else
                        {
                            //--> try to resort!
                            allSpritesChanged = true;
                            sprites_with_invalid_sorting.Clear();
                            prepareViewports();
                            return;
                        }
                    }
                }
                sprites_with_invalid_sorting.Clear();
            }

            foreach (var item in allViewports)
            {
                // Viewports whose sorting_mode_with_zbuffer is set skip update, but every viewport
                // is prepared.
                if (!item.sorting_mode_with_zbuffer)
                {
                    item.update();
                }
                item.prepare();
            }
        }

        internal static void rename_texture(Texture2D texture, string value)
        {
            value = $"{value} [{Graphics.incremental++}]";
        }

        /// <summary>
        /// A zero length is ignored. The procedure starts at full brightness and calls
        /// update_internal once per frame until brightness hits 0. Example: p = 3 gives 0.667,
        /// 0.333, 0, and the fourth step ends it. Unlike fadein, the flags change only on the first
        /// step, inside update.
        /// </summary>
        public static void fadeout(int p) { if (p == 0) return; procedure_stack.Push(fadeout_proc(p)); }
        private static IEnumerator<bool> fadeout_proc(int p) {
            fadeTimer = p;
            fadeLenght = p;
            _fadingOut = true;
            _fadingIn = false;
            brightness_f = 1.0f;
            while (brightness_f > 0.0f && _fadingOut)
            {
                update_internal();
                yield return true;
            }
        }

        /// <summary>
        /// Sets the fading-in flags immediately, so Draw switches to its fade-in path even before
        /// the procedure's first step.
        /// </summary>
        public static void fadein(int p)
        {
            if (p == 0) return;
            _fadingOut = false;
            _fadingIn = true;
            procedure_stack.Push(fadein_proc(p));
        }

        /// <summary>
        /// Starts the timer at 0 but leaves brightness_f as it was, usually 0 after a fade-out. The
        /// loop stops when brightness reaches 1 or another fade clears the flag.
        /// </summary>
        private static IEnumerator<bool> fadein_proc(int p)
        {
            fadeTimer = 0;
            fadeLenght = p;
            _fadingOut = false;
            _fadingIn = true;
            while (brightness_f < 1.0f && _fadingIn)
            {
                update_internal();
                yield return true;
            }
        }

        /// <summary>
        /// Holds the procedure stack for duration frames, calling update_internal each frame. A
        /// duration of 0 or less finishes on its first step and is popped in the same update.
        /// </summary>
        public static void wait(int duration) { procedure_stack.Push(wait_loop(duration)); }
        private static IEnumerator<bool> wait_loop(int duration) { 
            while(duration > 0)
            {
                duration--;
                update_internal();
                yield return true;
            }
        }

        public static void transition()
        {
            transition(10);
        }

        public static void transition(int time)
        {
            transition(time, null, 0);
        }

        public static void transition(int time, string picture)
        {
            transition(time, picture, 0);
        }

        /// <summary>
        /// Restarts the brightness ramp at 0 for time frames and loads the optional picture through
        /// GraphicCache.system. It does not capture a frozen screen itself, and Draw shows the
        /// cross-fade only while frozen_screen is non-null (for example after freeze). A time of 0
        /// or less is ignored.
        /// </summary>
        public static void transition(int time, string picture, int vague)
        {
            if(time <= 0)
            {
                return;
            }
            _transitioning = true;
            transitionTimer = 0;
            transitionDuration = time;
            brightness_f = 0.0f;
            if (picture != null)
            {
                transitionEffectTexture = GraphicCache.system(picture);
            }else
            {
                transitionEffectTexture = null;
            }
        }

        /// <summary>
        /// Uploads data into a new texture named like "TEXDATA (64x32) [7] suffix"; any exception
        /// from creation or SetData is logged and rethrown.
        /// </summary>
        internal static Texture2D create_texture(int width, int height, Color[] data, string context, string name_suffix)
        {
            var ret = new Texture2D(Device, width, height);

            try
            {
                var name = "TEXDATA";
                ret.Name = $"{name} ({width}x{height}) [{incremental++}] {name_suffix}";

                ret.SetData(data);
            }catch(Exception e)
            {
                MyDebug.WriteLine(e);
                throw e;
            }
            return ret;
        }
        
        /// <summary>
        /// Draws the source_rect part of source into the target rect of a new pooled target whose
        /// size is target's width and height, on a black background. The caller owns the result and
        /// should hand it back through release_rendertarget.
        /// </summary>
        public static Texture2D stretch_blt(this Texture2D source, Rect target, Rect source_rect)
        {
            var ret = pool_rendertarget(target.width, target.height, false);
            ClearAndSetRenderTarget(ret, Color.Black);
            SpriteBatch.Begin(SpriteSortMode.Deferred);
            SpriteBatch.Draw(source, target, source_rect, Color.White);
            SpriteBatch.End();
            restoreRenderTarget();
            return ret;
        }

        /// <summary>
        /// Draws rotated copies about the texture center, from −rad1/2 to rad1/2 degrees. The step
        /// is max(1, rad1/rad2) and each copy has alpha 255/rad2. Example: rad1 10 and rad2 5 give
        /// angles −5, −3, −1, 1, 3, 5, six copies at alpha 51. rad2 must be non-zero because it
        /// divides both values. With Deferred sorting the layer depths do not change the draw
        /// order.
        /// </summary>
        public static Texture2D radial_blur(this Texture2D value, int rad1, int rad2)
        {
            var ret = pool_rendertarget(value.Width, value.Height, false);
            var vec = new Microsoft.Xna.Framework.Vector2(value.Width, value.Height) * (1 / 2.00f);
            ClearAndSetRenderTarget(ret, Color.Black);
            SpriteBatch.Begin(SpriteSortMode.Deferred);
            int i = 0;
            for (int k = -rad1 / 2; k <= rad1 / 2; k += Math.Max(1, rad1 / rad2))
            {
                i++;
                SpriteBatch.Draw(value,
                    vec,
                    null,
                    PELRILOR.Base.Color.PreMultipliedWhite((byte)(255 / rad2)),
                    MathHelper.ToRadians(k),
                    vec,
                    1f,
                    SpriteEffects.None,
                    0 + i / 100.0f
                    );
            }
            SpriteBatch.End();
            restoreRenderTarget();
            return ret;
        }

        public static Rect rect(this Texture2D value)
        {
            return new Rect(0, 0, value.Width, value.Height);
        }

        /// <summary>
        /// mono (a white texel) is tinted to fill rectangles and mono_t writes transparency. The
        /// two 128-pixel gradients ramp every channel as i·2, from 0 at one end to 254 at the
        /// other.
        /// </summary>
        private static void CreateStandardTextures()
        {
            mono = new Texture2D(Device, 1, 1);
            mono.SetData(new[] { Color.White });
            mono_t = new Texture2D(Device, 1, 1);
            mono_t.SetData(new[] { Color.Transparent });
            h_gradient = new Texture2D(Device, 128, 1);
            v_gradient = new Texture2D(Device, 1, 128);
            var gradient_color_data = new Color[128];
            for (int i = 0; i < 128; i++)
            {
                var v = i * 2;
                gradient_color_data[i] = new Color(v,v,v,v);
            }
            h_gradient.SetData(gradient_color_data);
            v_gradient.SetData(gradient_color_data);
        }

        /// <summary>
        /// Here mismatched_outer_drawing is true when no draw-over batch is open. In that case a
        /// batch is opened on tex just for the fill; otherwise the fill goes into the open batch
        /// and tex is ignored.
        /// </summary>
        public static void gradient_fill_rect(Texture2D tex, Rect rect, PELRILOR.Base.Color gc1, PELRILOR.Base.Color gc2, bool vertical)
        {
            bool mismatched_outer_drawing = drawing_over == null;
            if (mismatched_outer_drawing)
            {
                prepare_draw_over("gradient_fill_rect", tex, true);
                gradient_fill_rect_current_rt(rect._xna_rectangle, (Color)gc1, (Color)gc2, vertical);
                end_draw_over();
            } else
            {
                gradient_fill_rect_current_rt(rect._xna_rectangle, (Color)gc1, (Color)gc2, vertical);
            }                
        }

        /// <summary>
        /// If either color is translucent, gc1 is drawn as the gradient flipped, so it ramps the
        /// opposite way. Otherwise both are opaque and gc1 fills the rect solidly with mono. gc2's
        /// ramp is then drawn on top of either.
        /// </summary>
        internal static void gradient_fill_rect_current_rt(Microsoft.Xna.Framework.Rectangle rect, Color gc1, Color gc2, bool vertical)
        {
            var tex = vertical ? v_gradient : h_gradient;
            if (gc2.A < 255 || gc1.A < 255)
            {
                SpriteBatch.Draw(tex, rect, null, gc1, 0.0f, Vector2.Zero, vertical ? SpriteEffects.FlipVertically : SpriteEffects.FlipHorizontally, 0.51f);
            }
            else if (gc1.A > 0)
            {
                SpriteBatch.Draw(mono, rect, null, gc1, 0.0f, Vector2.Zero, SpriteEffects.None, 0.51f);
            }
            SpriteBatch.Draw(tex, rect, null, gc2,0.0f, Vector2.Zero,SpriteEffects.None, 0.515f);
        }
        
        /// <summary>
        /// Reuses an open draw-over batch when there is one; otherwise it opens one on tex, draws
        /// the fill, and ends it.
        /// </summary>
        public static void fill_rect(Texture2D tex, Rect rect, Color color, float layer = 0.5f)
        {
            var mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("fill_rect", tex, true);
            }
            SpriteBatch.Draw(mono, rect, null, color, 0.0f, Vector2.Zero, SpriteEffects.None, layer);
            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        /// <summary>
        /// The effect is used only when this call opens its own batch; inside an open batch that
        /// batch's settings apply.
        /// </summary>
        public static void fill_rect(Texture2D tex, Rect rect, Color color, float layer, Effect fx)
        {
            var mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("fill_rect", tex, true, false, null, fx);
            }
            SpriteBatch.Draw(mono, rect, null, color, 0.0f, Vector2.Zero, SpriteEffects.None, layer);
            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        /// <summary>
        /// Copies the source region into a new pooled target and then applies the tone as two
        /// full-size passes: an additive color with GraphicStates.tintAdd and a subtractive one
        /// with tintSubtract. The caller owns the returned target.
        /// </summary>
        public static Texture2D tint(Texture2D original, Rectangle source, Tone Tone)
        {
            var ret = pool_rendertarget(source.Width, source.Height, false);
            Color add;
            Color sub;
            Tone.toColors(out add, out sub);
            ClearAndSetRenderTarget(ret, Color.Transparent);
            SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            SpriteBatch.Draw(original, Vector2.Zero, source, Color.White);
            SpriteBatch.End();

            SpriteBatch.Begin(SpriteSortMode.Immediate, GraphicStates.tintAdd);
            SpriteBatch.Draw(mono, new Rectangle(0, 0, source.Width, source.Height), add);
            SpriteBatch.End();

            SpriteBatch.Begin(SpriteSortMode.Immediate, GraphicStates.tintSubtract);
            SpriteBatch.Draw(mono, new Rectangle(0, 0, source.Width, source.Height), sub);
            SpriteBatch.End();
            restoreRenderTarget();

            return ret;
        }

        /// <summary>
        /// Binds rtd and clears it, also resetting depth to 1 and stencil to 0 when the target has
        /// a depth buffer. A null rtd clears the back buffer with the color only. It throws if the
        /// device or its texture collection is missing.
        /// </summary>
        public static void ClearAndSetRenderTarget(RenderTarget2D rtd, Color color = default)
        {
            if (Device == null) { throw new NotImplementedException("Device"); }
            if(Device.Textures == null) { throw new NotImplementedException("Device.Textures"); }
            Device.Textures[0] = null; //prevent RTs which are not cleared and are set as DephtStencilbuffer to current Texture Slot0 (prevent "texture hazard" exceptions which occour sometimes)
            SetRenderTarget(rtd);
            if (rtd != null)
            {
                var clearOption = ClearOptions.Target;
                if(rtd.DepthStencilFormat != DepthFormat.None)
                {
                    clearOption |= ClearOptions.DepthBuffer;
                }
                Device.Clear(clearOption, color, 1, 0);
            } else
            {
                Device.Clear(color);
            }
        }

        /// <summary>
        /// currentRt caches the bound target to skip redundant device calls. Code that calls
        /// Device.SetRenderTarget directly leaves this cache unchanged.
        /// </summary>
        public static void SetRenderTarget(RenderTarget2D rtd)
        {
            if(currentRt != rtd)
            {
                currentRt = rtd;
                Device.SetRenderTarget(currentRt);
            }
        }

        /// <summary>
        /// Only indices 0 and 1 exist.
        /// </summary>
        public static void saveRenderTarget(int index = 0)
        {
            oldRts[index] = currentRt;
        }

        /// <summary>
        /// Switches to the saved target and then empties the slot. A restore without a matching
        /// save therefore returns to null, the back buffer; that is where pool_rendertarget's clear
        /// path and end_draw_over end up unless slot 0 was saved.
        /// </summary>
        public static void restoreRenderTarget(int index = 0)
        {
            if(currentRt != oldRts[index])
            {
                Device.SetRenderTarget(oldRts[index]);
            }
            currentRt = oldRts[index];
            oldRts[index] = null;
        }
		/// <summary>
		/// Integer 0–255 view of brightness_f; the getter truncates, so 0.5 reads as 127, while
		/// setting 128 stores about 0.502.
		/// </summary>
		public static int brightness
        {
            get
            {
                return (int)(brightness_f * 255.0f);
            }
            set
            {
                brightness_f = value / 255.0f;
            }
        }

        public static void frame_reset()
        {
            /*do nothing*/
        }

        /// <summary>
        /// Binds rt only when no draw-over batch is open; inside one, the rectangle is cleared on
        /// the batch's current target.
        /// </summary>
        public static void clear_rect(RenderTarget2D rt, Rect rectangle)
        {
            if (drawing_over == null)
            {
                SetRenderTarget(rt);
            }
            clear_rect((Rectangle)rectangle);
        }

        /// <summary>
        /// Outside a batch, an Opaque blend makes the transparent texel replace the pixels in the
        /// rectangle. Inside an open batch the texel is drawn with that batch's blend state.
        /// </summary>
        public static void clear_rect(Rectangle rectangle)
        {
            if (drawing_over == null) { 
                SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                SpriteBatch.Draw(mono_t, rectangle, Color.Transparent);
                SpriteBatch.End();
                return;
            }
            //The native fallback way
            SpriteBatch.Draw(mono_t, rectangle, null, Color.Transparent, 0.0f, Vector2.Zero, SpriteEffects.None, 0.0f);
        }

        public static void play_movie(string p)
        {
            MyDebug.WriteLine("Movies not supported", MyDebug.LogFlags.General);
        }

        /// <summary>
        /// Opens the single SpriteBatch session that blt, fill_rect, DrawText and similar helpers
        /// draw into, and records its name in drawing_over. A second call while one is open only
        /// logs a warning. A texture that is not a render target is first copied pixel for pixel
        /// into a pooled target of its size, which then receives the drawing. scale picks
        /// anisotropic rather than point sampling, and batching picks Deferred rather than
        /// Immediate.
        /// </summary>
        public static void prepare_draw_over(string name, Texture2D tex, bool scale, bool batching = false, Matrix? matrix = null, Effect effect = null)
        {
            if (drawing_over != null)
            {
                MyDebug.LogMessage(LogType.Warning, "Cannot start drawing_over " + name + " because " + drawing_over + " is already drawing");
                return;
            }
            Texture2D copy = null;
            if (tex != null && !(tex is RenderTarget2D))
            {
                PELRILOR.Base.MyDebug.Break();
                copy = tex;
                tex = pool_rendertarget(tex.Width, tex.Height, false);
                if (copy != null)
                {
                    SetRenderTarget(tex as RenderTarget2D);
                    SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp);
                    SpriteBatch.Draw(copy, tex.Bounds, Color.White);
                    SpriteBatch.End();
                } else
                {
                    ClearAndSetRenderTarget(tex as RenderTarget2D, Color.Transparent);
                }
            } else
            {
                SetRenderTarget(tex as RenderTarget2D);
            }

            var sampler = (scale ? SamplerState.AnisotropicClamp : SamplerState.PointClamp);
            if (matrix.HasValue)
            {
                batch_matrix = matrix.Value;
            } else
            {
                batch_matrix = Matrix.Identity;
            }
            // The blend state is overrideBlend when set, otherwise premultiplied AlphaBlend.
            SpriteBatch.Begin(batching ? SpriteSortMode.Deferred : SpriteSortMode.Immediate, blendState: (overrideBlend != null ? overrideBlend : BlendState.AlphaBlend), samplerState: sampler, effect: effect, transformMatrix: matrix);
            drawing_over = name;
        }

        /// <summary>
        /// Must pair with prepare_draw_over. It clears the flag before ending the batch and then
        /// restores the render target from slot 0.
        /// </summary>
        public static void end_draw_over()
        {
            batch_matrix = Matrix.Identity;
            drawing_over = null; 
            SpriteBatch.End();
            restoreRenderTarget();
        }

        /// <summary>
        /// Nothing is drawn when the source is null or has no texture. An open draw-over batch is
        /// reused, otherwise one is opened on destination with point sampling. A null rect draws
        /// the whole source, tinted by the white of the given alpha from PreMultipliedWhite.
        /// </summary>
        public static void blt(Texture2D destination, int x, int y, Bitmap source, Rect rect, byte alpha)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }
			
			bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("blt with x y", destination, false);
            }
             
            Rectangle? Rect = null;
            if(rect != null)
            {
                Rect = rect;
            }
            SpriteBatch.Draw(source, new Vector2(x, y), Rect, PELRILOR.Base.Color.PreMultipliedWhite(alpha));

            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        public static void blt(Texture2D destination, Rect dest, Bitmap source, Rect source_rect, byte alpha)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }
            bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                bool scale = false;
                if (source_rect != null)
                {
                    // Smooth sampling is chosen only when the source is larger than dest on both
                    // axes. Example: 200x100 into 100x50 gives min(2, 2) = 2 and scales; 200x100
                    // into 100x200 gives min(2, 0.5) = 0.5 and uses point sampling.
                    scale = Math.Min((float)source_rect.width / (float)dest.width, (float)source_rect.height / (float)dest.height) > 1.0f;
                }
                prepare_draw_over("blt with rect", destination, scale);
            }
            if (source_rect != null)
            {
                SpriteBatch.Draw(source, dest, source_rect, PELRILOR.Base.Color.PreMultipliedWhite(alpha));
            }
            else
            {
                SpriteBatch.Draw(source, dest, PELRILOR.Base.Color.PreMultipliedWhite(alpha));
            }

            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        /// <summary>
        /// Same pattern as the alpha overload, but tinted with the given color, and the optional
        /// rect is passed straight to SpriteBatch.
        /// </summary>
        public static void blt(Texture2D destination, int x, int y, Bitmap source, Rect rect, PELRILOR.Base.Color color)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }

            bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("blt with color", destination, false);
            }
            SpriteBatch.Draw(source, new Vector2(x, y), rect, (Color)color);
            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        public static void blt(Texture2D destination, Rect dest, Bitmap source, Rect source_rect, PELRILOR.Base.Color color)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }
            bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                bool scale = false;
                if (source_rect != null)
                {
                    scale = Math.Min((float)source_rect.width / (float)dest.width, (float)source_rect.height / (float)dest.height) > 1.0f;
                }
                prepare_draw_over("blt with rect", destination, scale);
            }
            if (source_rect != null)
            {
                SpriteBatch.Draw(source, dest, source_rect, (Color)color);
            }
            else
            {
                SpriteBatch.Draw(source, dest, (Color)color);
            }
            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        /// <summary>
        /// Always samples smoothly. The sprite is scaled around pivot placed at (x, y), and mirror
        /// flips it horizontally.
        /// </summary>
        public static void blt_with_scale(Texture2D destination, int x, int y, Bitmap source, Rect rect, byte alpha, float scale, Vector2 pivot, bool mirror)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }

            bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("blt_with_scale", destination, true);
            }

            SpriteBatch.Draw(source, new Vector2(x, y), rect, PELRILOR.Base.Color.PreMultipliedWhite(alpha), 0.0f, pivot, scale, mirror ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 1.0f);


            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }

        public static void blt_with_angle(Texture2D destination, int x, int y, Bitmap source, Rect rect, byte alpha, float scale, Vector2 pivot, int angle)
        {
            if (source == null || !source.has_texture)
            {
                return;
            }

            bool mismatched_outer_drawing = drawing_over != null;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("blt_with_scale", destination, true);
            }
            // The angle is given in whole degrees and converted to radians for the rotation around
            // pivot.
            SpriteBatch.Draw(source, new Vector2(x, y), rect, PELRILOR.Base.Color.PreMultipliedWhite(alpha), MathHelper.ToRadians((float)angle), pivot, scale, SpriteEffects.None, 1.0f);

            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }
        
        /// <summary>
        /// A translucent font with no open batch cannot just be drawn with its alpha, because
        /// overlapping outline copies would stack. The text is drawn opaque into a 416x255
        /// intermediate target at (1, 1) and that target is blended into tex at text_pos − (1, 1)
        /// with the font color. The one-pixel margin keeps the left and top outline inside the
        /// target, and only what fits in the target appears. Otherwise the text is drawn directly.
        /// </summary>
        public static void DrawText(Texture2D tex, Font font, string text, Vector2 text_pos, Vector2 scale, float angle = 0.0f)
        {
            var back_color = Color.Black;
            bool mismatched_outer_drawing = drawing_over != null;
            var render_scale = font.render_scale * scale;
            if (font.color.alpha < 255 && !mismatched_outer_drawing)
            {
                if (intermediate_target_for_transparent_text == null || intermediate_target_for_transparent_text.IsContentLost)
                {
                    // Recreated when missing or when the device reports its content lost.
                    intermediate_target_for_transparent_text = new RenderTarget2D(Device, 416, 255, false, SurfaceFormat.Color, DepthFormat.None);
                }
                prepare_draw_over("IntermediateDrawText", intermediate_target_for_transparent_text, true, true);
                Device.Clear(Color.Transparent);
                var opacity_pre = font.color.alpha;
                font.color.alpha = 255.0f;
                draw_text_with_font(font, text, Vector2.One, back_color, angle, render_scale);
                end_draw_over();
                font.color.alpha = opacity_pre;
                prepare_draw_over("DrawText", tex, false);
                SpriteBatch.Draw(intermediate_target_for_transparent_text, text_pos - Vector2.One, font.color);
                end_draw_over();
                return;
            }
            // The shadow color is black with the font's alpha, so shadows fade with the text.
            back_color.A = (byte)font.color.alpha;
            if (!mismatched_outer_drawing)
            {
                prepare_draw_over("DrawText", tex, GraphicSettings.antialiasing_on_text, true);
            }
            draw_text_with_font(font, text, text_pos, back_color, angle, render_scale);
            if (!mismatched_outer_drawing)
            {
                end_draw_over();
            }
        }
        /// <summary>
        /// You have to be inside a rendering process (prepare_draw_over/end_draw_over)
        /// </summary>
        private static void draw_text_with_font(Font font, string p, Vector2 text_pos, Color back_color, float angle, Vector2 scalep)
        {
            // A non-zero angle rotates about the text center. The origin is half the measured
            // size, and adding middle·scale to the position keeps the unrotated box where angle 0
            // would put it. An outline draws four copies one pixel away on each axis; a shadow
            // draws one copy offset by (1, 1); the main text comes last.
            if (angle != 0.0f)
            {
                var middle = font.spriteFont.MeasureString(p) / 2;
                text_pos += middle * scalep;
                if (font.outline)
                {
                    var out_color = (Color)font.out_color;
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos + Vector2.UnitX, out_color, angle, middle, scalep,SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos + Vector2.UnitY, out_color, angle, middle, scalep, SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos - Vector2.UnitX, out_color, angle, middle, scalep, SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos - Vector2.UnitY, out_color, angle, middle, scalep, SpriteEffects.None, 0.5f);
                    
                } else if (font.shadow)
                {
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos + Vector2.UnitX + Vector2.UnitY, back_color, angle, middle, scalep, SpriteEffects.None, 0.5f);
                }
                SpriteBatch.DrawString(font.spriteFont, p, text_pos, font.color, angle, middle, scalep, SpriteEffects.None, 0.6f);
            }
            else // angle == 0
            {
                if (font.outline)
                {
                    var out_color = (Color)font.out_color;
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos + Vector2.UnitX, out_color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos + Vector2.UnitY, out_color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos - Vector2.UnitX, out_color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.5f);
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos - Vector2.UnitY, out_color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.5f);
                } else if (font.shadow)
                {
                    SpriteBatch.DrawString(font.spriteFont, p, text_pos  + Vector2.UnitX + Vector2.UnitY, back_color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.5f);
                }
                SpriteBatch.DrawString(font.spriteFont, p, text_pos, font.color, 0.0f, Vector2.Zero, scalep, SpriteEffects.None, 0.6f);
            }
            
        }

        /// <summary>
        /// Draws straight into the current SpriteBatch, so a batch must already be open.
        /// </summary>
        public static void DrawText(string p, Vector2 text_pos)
        {
            SpriteBatch.DrawString(Font.default_spritefont, p, text_pos, Color.White, 0.0f, Vector2.Zero, 1.0f, SpriteEffects.None, 0.600f);
        }

        /// <summary>
        /// Draws a black copy one pixel down and right first, so the white text ends up on top.
        /// </summary>
        public static void DrawShadedText(string p, Vector2 text_pos)
        {
            SpriteBatch.DrawString(Font.default_spritefont, p, text_pos + Vector2.One, Color.Black, 0.0f, Vector2.Zero, 1.0f, SpriteEffects.None, .600f);
            SpriteBatch.DrawString(Font.default_spritefont, p, text_pos, Color.White, 0.0f, Vector2.Zero, 1.0f, SpriteEffects.None, 0.601f);
        }

        /// <summary>
        /// Raised by SetNonscaled and SetScaled after a real resize, before the back viewport is
        /// set up again.
        /// </summary>
        private static event Action resolution_changed_event;
		
		/// <summary>
		/// The scene buffer at render resolution. resize_screen and snap_to_bitmap replace it, so a
		/// reference held across those calls may point at a pooled or snapshotted buffer.
		/// </summary>
		public static RenderTarget2D prescalingBuffer { get { return _prescalingBuffer; } }
		private static RenderTarget2D _prescalingBuffer;
        public static GameWindow window;
        /// <summary>
        /// Name of the open draw-over batch, or null. Helpers test it to decide whether to open
        /// their own batch.
        /// </summary>
        private static string drawing_over = null;

        private static RenderTarget2D currentRt;

        private static Matrix bufferScaleMatrix;
        public static Matrix window_to_game_transform;


        /// <summary>
        /// Scale then translation, mapping buffer coordinates onto the back buffer; Draw and
        /// postScalingDraw use it.
        /// </summary>
        private static Matrix bufferTransformMatrix;
        /// <summary>
        /// M11 is the uniform scale, because the matrix holds only a uniform scale and a
        /// translation.
        /// </summary>
        public static float bufferTransformScale
        {
            get
            {
                return bufferTransformMatrix.M11;
            }
        }
        private static Matrix bufferTransformMatrix_Inverted;

        public static Action ScreenResized;
        public static bool fullscreen;
        private static bool allSpritesChanged = false;
        public static Viewport main_viewport;
        private static bool backbufferdirty;
        private static bool NonScaledMode;

        /// <summary>
        /// Example: with scale 2 and translation (0, 40), the screen point (100, 140) maps to
        /// buffer (50, 50).
        /// </summary>
        public static Vector2 transformScreenToBufferSpace(Vector2 vectorInScreenSpace)
        {
            return Vector2.Transform(vectorInScreenSpace, bufferTransformMatrix_Inverted);
        }

        public static Matrix ScreenToBufferSpaceTransform { get { return bufferTransformMatrix_Inverted; } }
        /// <summary>
        /// Goes from back viewport coordinates through screen space into buffer space.
        /// </summary>
        public static Matrix BackViewportToBufferSpaceTransform { get { return Matrix.Multiply(back_viewport.draw_transform, bufferTransformMatrix_Inverted); } }

        public static Vector2 transformBufferToScreenSpace(Vector2 vectorInBufferSpace)
        {
            return Vector2.Transform(vectorInBufferSpace, bufferTransformMatrix);
        }

        /// <summary>
        /// Fits the buffer inside overscan percent of the back buffer and centers it. Example: back
        /// buffer 1920x1080, buffer 1280x720 and overscan 90 give scale 1.35, a scaled size of
        /// 1728x972, and a translation of (96, 54).
        /// </summary>
        public static void set_overscan_safearea_perc(float overscan)
        {
            int window_w = Device.PresentationParameters.BackBufferWidth;
            int window_h = Device.PresentationParameters.BackBufferHeight;
            var new_scale = Math.Min((float)window_w / buffer_res_x * overscan / 100.0f, (float)window_h / buffer_res_y * overscan / 100.0f);
            var translation = new Vector3((window_w - (int)(new_scale * buffer_res_x)) / 2, (window_h - (int)(new_scale * buffer_res_y)) / 2, 0);
            bufferScaleMatrix = Matrix.CreateScale(new_scale, new_scale, 1.0f);
            bufferTransformMatrix = bufferScaleMatrix * Matrix.CreateTranslation(translation);
            bufferTransformMatrix_Inverted = Matrix.Invert(bufferTransformMatrix);
        }

        /// <summary>
        /// Copies a rectangle of windowskin into a new pooled target of that size; the caller owns
        /// the result.
        /// </summary>
        public static Texture2D clip(Bitmap windowskin, Rectangle rectangle)
        {
            var ret = pool_rendertarget(rectangle.Width, rectangle.Height, false);
            ClearAndSetRenderTarget(ret, Color.Transparent);
            SpriteBatch.Begin(SpriteSortMode.Deferred);
            SpriteBatch.Draw(windowskin, Vector2.Zero, rectangle, Color.White);
            SpriteBatch.End();
            restoreRenderTarget();
            return ret;
        }

        /// <summary>
        /// Draws the texture once opaque, then four copies offset diagonally by amount at half
        /// intensity (all channels 128), into a new pooled target the caller owns.
        /// </summary>
        public static Texture2D blur(Texture2D texture2D, int amount)
        {

            var renderTarget = pool_rendertarget(texture2D.Width, texture2D.Height, false);
            ClearAndSetRenderTarget(renderTarget, Color.Transparent);

            int alpha_blur = 128;
            var color_blur = new PELRILOR.Base.Color(alpha_blur, alpha_blur, alpha_blur, alpha_blur);
            SpriteBatch.Begin(SpriteSortMode.Immediate, blendState: BlendState.AlphaBlend);
            SpriteBatch.Draw(texture2D, new Vector2(0, 0), Color.White);
            SpriteBatch.Draw(texture2D, new Vector2(-amount, -amount), (Color)color_blur);
            SpriteBatch.Draw(texture2D, new Vector2(amount, -amount), (Color)color_blur);
            SpriteBatch.Draw(texture2D, new Vector2(-amount, amount), (Color)color_blur);
            SpriteBatch.Draw(texture2D, new Vector2(amount, amount), (Color)color_blur);
            SpriteBatch.End();
            return renderTarget;
        }

        /// <summary>
        /// New items are only queued; prepareViewports merges them and triggers a re-sort on the
        /// next draw.
        /// </summary>
        internal static void addItem(SortableGraphicItem item)
        {
            newSprites.Add(item);
        }

        /// <summary>
        /// An item still pending is simply dropped. Otherwise it is removed from the master list,
        /// and a regroup is requested only if it was actually there.
        /// </summary>
        internal static void removeItem(SortableGraphicItem item)
        {
            if (newSprites.Remove(item)) return;
            allSpritesChanged |= viewportsNorphanedSprites.Remove(item);
        }

        /// <summary>
        /// Applies a scissor rectangle clamped to the current target, or to the back buffer when
        /// none is bound. An empty rectangle selects the whole back buffer and the default
        /// rasterizer state. Otherwise width and height are cut at the right and bottom edges, and
        /// the scissor-test rasterizer is returned only if the result differs from the full bounds.
        /// Example: bounds 800x600 and scissor (700, 500, 200, 200) become 100x100.
        /// </summary>
        internal static RasterizerState setScissorRectangle(Rectangle newScissors, bool is_screen_space)
        {
            Rectangle currentBoundingRectangle;
            if(currentRt != null)
            {
                currentBoundingRectangle = currentRt.Bounds;
            } else
            {
                currentBoundingRectangle = new Rectangle(0, 0, Device.PresentationParameters.BackBufferWidth, Device.PresentationParameters.BackBufferHeight);
            }
            if (newScissors.IsEmpty)
            {
                newScissors = new Rectangle(0, 0, Device.PresentationParameters.BackBufferWidth, Device.PresentationParameters.BackBufferHeight);

                if (Device.ScissorRectangle != newScissors)
                {
                    Device.ScissorRectangle = newScissors;
                }
            } else
            {
                newScissors.Width = Math.Min(newScissors.Width, currentBoundingRectangle.Width - newScissors.X);
                newScissors.Height = Math.Min(newScissors.Height, currentBoundingRectangle.Height - newScissors.Y);
                if (Device.ScissorRectangle != newScissors)
                {
                    Device.ScissorRectangle = newScissors;
                }
                if (newScissors != currentBoundingRectangle)
                {
                    return GraphicStates.ScissorTestRasterizer;
                }
            }
            return RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Disposes the frozen, snapped and prescaling buffers and every live buffer in
        /// buffer_pool, resumes the back viewport, and rebuilds the prescaling buffer at the last
        /// requested size. Finally it clears each undisposed grouped viewport and empties
        /// allViewports.
        /// </summary>
        public static void resume()
        {
            if (frozen_screen != null) frozen_screen.Dispose();
            frozen_screen = null;
            if (last_snapped_screen != null) last_snapped_screen.Dispose();
            last_snapped_screen = null;
            if (_prescalingBuffer != null) _prescalingBuffer.Dispose();
            _prescalingBuffer = null;
            back_viewport.resume();
            foreach (var item in buffer_pool)
            {
                if (item.IsAlive)
                {
                    (item.Target as RenderTarget2D).Dispose();
                }
            }
            buffer_pool.Clear();
            resize_screen(saved_issued_size_x, saved_issued_size_y, true);
            foreach (var viewport in allViewports)
            {
                if (!viewport.disposed)
                {
                    viewport.clear();
                }
            }
            allViewports.Clear();
        }

        /// <summary>
        /// The last size passed to resize_screen. It drives the unchanged-size early exit there,
        /// and resume rebuilds the buffer with it.
        /// </summary>
        private static int saved_issued_size_x;
        private static int saved_issued_size_y;
        /// <summary>
        /// Invoked after the buffer has been composited, in a batch using bufferTransformMatrix, so
        /// it draws in buffer coordinates but rasterizes at window resolution over the scaled
        /// frame.
        /// </summary>
        public static Action<SpriteBatch> postScalingDraw;
        public static Action debugDrawToScreen;

        /// <summary>
        /// Set by transition from GraphicCache.system and cleared when the transition ends.
        /// </summary>
        public static Bitmap transitionEffectTexture;

        private static Effect testeffect;
        /// <summary>
        /// While set, freeze and snap_to_bitmap return immediately.
        /// </summary>
        public static bool destroying;
    }
}
