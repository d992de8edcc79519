/*
 * Holds process-wide rendering, map and UI tuning values as static members, mostly constants and
 * plain fields. apply_render_size is the one place that changes render_width, render_height and
 * aspect_ratio. It also recomputes the event-activation tile radii and re-derives the render-space
 * safezone offsets from the window-space ones. Several properties, such as tilemap_width,
 * zoom_width and max_screen_text_lines, are computed from the render size on every read, so they
 * follow the latest apply_render_size call. Setting current_render_scale or pixel_perfect
 * re-selects scalingSampler and antialiasing_on_text, and changing interface_hud_visible notifies
 * the change_gui_visibility callback.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base.Performance;

namespace PELRILOR.Base
{
    public static class GraphicSettings
    {
        public const bool ClearNewRendertargets = true;

        /// <summary>
        /// Both radii stay 0 until apply_render_size fills them in from the render size and the two
        /// _rel factors.
        /// </summary>
        public static int event_activation_tiles_dx = 0;
        public static int event_activation_tiles_dy = 0;

        public const int frame_rate = 60;
		public const int tileSize = 32;
		public const int cartography_island_height = 256;
		public const int cartography_island_width = 256;
        public const float ViewportDepthSize = 255;

		public const float window_raccolta_duration = 5;
		public const int max_picked_win = 4;		
        /// <summary>
        /// Counts the text lines of 24 pixels that fit in the render height, using integer
        /// division; a height of 720 gives 30 lines.
        /// </summary>
        public static int max_screen_text_lines { get { return render_height / 24; } }

		public const int scale = 1;
        /// <summary>
        /// The integer division happens before the result becomes a float, and because scale is 1
        /// the value equals render_width.
        /// </summary>
        public static float tilemap_width { get { return render_width / scale; } }
        public static float tilemap_height { get { return render_height / scale; } }

		public const int zoom = 1;
		public const bool zoom_override = false;
		/// <summary>
		/// These properties return the render size unchanged and do not read the zoom or
		/// zoom_override constants.
		/// </summary>
		public static float zoom_width { get { return render_width; } }
		public static float zoom_height { get { return render_height; } }
        public const int battle_join_radius = 4;

		public static Action<bool> change_gui_visibility = null;

		public static bool IsXbox = false;

		public const int interior_slice_height = 3;
		public const int interior_size_multiplier = 2;
		public const int interior_height_multiplier = 2;
		public const int map_internal_depth = 6;
		public static PELRILOR.Base.Performance.Bench_Component BenchmarkComponent = null;

		public static int minimum_render_height;
		public static int minimum_render_width;
		public static Action<bool, int, int> resize;

		public static int safezone_offset_left_px;
		public static int safezone_offset_right_px;
		public static int safezone_offset_bottom_px;
		public static int safezone_offset_top_px;
		public static int safezone_offset_left_px_window;
		public static int safezone_offset_right_px_window;
		public static int safezone_offset_bottom_px_window;
		public static int safezone_offset_top_px_window;

		public static bool content_was_lost;

		public static bool VSync = true;

        public static float original_menu_height { get { return 458f;} }
        public static float original_menu_width_max { get { return 736f; } }
        public static float original_menu_width_min { get { return 544f; } }

        /// <summary>
        /// The private setters mean only apply_render_size changes the render size and aspect
        /// ratio; the values here are the starting ones.
        /// </summary>
        public static int render_width { get; private set; } = 1280;
        public static int render_height { get; private set; } = 720;
        public static float aspect_ratio { get; private set; } = 1f;

		public static int window_width = 1280;
		public static int window_height = 720;

		public static int RenderTargetMultisampleCount = 0;

		public static void apply_render_size(int width, int height)
		{
			// These constants add a fixed margin of tiles to the activation radii: half of round_w
			// horizontally and all of round_h vertically.
			const int round_h = 4;
			const int round_w = 4;

			render_width = width;
			render_height = height;
			// The height must be nonzero. For 1280x720 the ratio is about 1.778.
			aspect_ratio = width / (float)height;
			MyDebug.WriteLine($"apply_render_size({width},{height}):{aspect_ratio}", MyDebug.LogFlags.General);
			// Tiles across are counted with integer division first. For 1280x720: 1280/32 = 40,
			// then 40 * 1.2 * 0.5 = 24, plus 2 gives 26. Vertically, 720/32 = 22, then 22 * 1.2 *
			// 0.5 = 13.2, truncated to 13, plus 4 gives 17.
			event_activation_tiles_dx = (int)(render_width / tileSize * event_activation_tiles_dx_rel * 0.5f) + (round_w / 2);
			event_activation_tiles_dy = (int)(render_height / tileSize * event_activation_tiles_dy_rel * 0.5f) + round_h;
            // The window-per-render ratio has just changed, so the render-pixel offsets are
            // rebuilt from the stored window-pixel offsets. The arguments follow
            // set_offsets_pt_screen's order: bottom, top, left, right.
            set_offsets_pt_screen(safezone_offset_bottom_px_window, safezone_offset_top_px_window, safezone_offset_left_px_window, safezone_offset_right_px_window);
		}

		public static float event_activation_tiles_dx_rel = 1.2f;//how far should all the tiles in the neighbourhood be
		public static float event_activation_tiles_dy_rel = 1.2f;

		/// <summary>
		/// Stores offsets given in render pixels and scales them up to window pixels with
		/// Math.Ceiling. The parameter order (bottom, left, right, top) differs from
		/// set_offsets_pt_screen. Example: a 1920x1080 window over a 1280x720 render gives a ratio
		/// of 1.5, so a top offset of 11 becomes ceil(16.5) = 17.
		/// </summary>
		public static void set_offsets_px_render(int offset_bot, int offset_left, int offset_right, int offset_top)
		{
            var window_per_render_h_ratio = window_height / (float)render_height;
            var window_per_render_w_ratio = window_width / (float)render_width;
            safezone_offset_top_px = offset_top;
            safezone_offset_left_px = offset_left;
            safezone_offset_right_px = offset_right;
            safezone_offset_bottom_px = offset_bot;

            safezone_offset_top_px_window = (int)Math.Ceiling(safezone_offset_top_px*window_per_render_h_ratio);
            safezone_offset_left_px_window = (int)Math.Ceiling(safezone_offset_left_px*window_per_render_w_ratio);
            safezone_offset_right_px_window = (int)Math.Ceiling(safezone_offset_right_px*window_per_render_w_ratio);
            safezone_offset_bottom_px_window = (int)Math.Ceiling(safezone_offset_bottom_px*window_per_render_h_ratio);
		}

		/// <summary>
		/// This is the inverse of set_offsets_px_render. It takes window-pixel offsets in the order
		/// bottom, top, left, right and converts them to render pixels by truncating division. With
		/// a ratio of 1.5, a window offset of 17 becomes 11 (17/1.5 = 11.33). Converting back this
		/// way can therefore land one pixel lower than the original value.
		/// </summary>
		public static void set_offsets_pt_screen(int offset_bot, int offset_top, int offset_left, int offset_right)
		{
            var window_per_render_h_ratio = window_height / (float)render_height;
            var window_per_render_w_ratio = window_width / (float)render_width;

            safezone_offset_top_px_window = offset_top;
			safezone_offset_left_px_window = offset_left;
			safezone_offset_right_px_window = offset_right;
			safezone_offset_bottom_px_window = offset_bot;

			safezone_offset_top_px = (int)(safezone_offset_top_px_window / window_per_render_h_ratio);
			safezone_offset_bottom_px = (int)(safezone_offset_bottom_px_window / window_per_render_h_ratio);
			safezone_offset_left_px = (int)(safezone_offset_left_px_window / window_per_render_w_ratio);
			safezone_offset_right_px = (int)(safezone_offset_right_px_window / window_per_render_w_ratio);
		}

		public static string DebugDescription()
		{
			return	$"render_height {render_height}\n" +
					$"render_width {render_width}\n" +
					$"aspect_ratio {aspect_ratio}\n" +
					$"window_width {window_width}\n" +
					$"window_height {window_height}";
		}

		public static long draw_frame_count = 0;

        public static float UIScale = 1;
		/// <summary>
		/// Five entries in pairs of the same sizes, identical to original_resolutions at startup;
		/// the two arrays are separate instances.
		/// </summary>
		public static Point[] resolutions = new[] {
            new Point(960, 540),
            new Point(960, 540),
            new Point(1440, 810),
            new Point(1440, 810),
            new Point(1440, 810)
        };
		public static Point[] original_resolutions = new[] {
            new Point(960, 540),
            new Point(960, 540),
            new Point(1440, 810),
            new Point(1440, 810),
            new Point(1440, 810)
        };
        /// <summary>
        /// The backing field is public, so writing it directly skips refresh_active_sampler and
        /// leaves the sampler choice stale.
        /// </summary>
        public static float _current_render_scale = 1f;
        public static float current_render_scale
        {
            get
            {
                return _current_render_scale;
            }
            set
            {
                _current_render_scale = value;
                refresh_active_sampler();
            }
        }

        public static bool _pixel_perfect = false;
        public static bool pixel_perfect
        {
            get
            {
                return _pixel_perfect;
            }
            set
            {
                _pixel_perfect = value;
                refresh_active_sampler();
            }
        }

        private static void refresh_active_sampler()
        {
            // With pixel_perfect on, a fractional scale such as 1.5 (1.5 % 1 = 0.5) needs filtered
            // sampling and antialiased text. A whole scale such as 2.0 uses point sampling and no
            // text antialiasing. With pixel_perfect off, defaultSampler is used and text is
            // antialiased.
            if (_pixel_perfect)
            {
                if ((_current_render_scale % 1) > 0)
                {
                    scalingSampler = SamplerState.AnisotropicClamp;
                    antialiasing_on_text = true;
                }
                else
                {
                    scalingSampler = SamplerState.PointClamp;
                    antialiasing_on_text = false;
                }
            }
            else
            {
                scalingSampler = defaultSampler;
                antialiasing_on_text = true;
            }
        }

        /// <summary>
        /// This is set only by refresh_active_sampler. Until either setter runs, it stays false and
        /// scalingSampler stays PointClamp.
        /// </summary>
        public static bool antialiasing_on_text { get; private set; }
		public static bool lock_frame_rate = true;
        public static bool benchmark_enabled = false;
		public static int tileDepth = 24;
        public static bool lighting_enabled = true;

		public static Point Face_Size = new Point(96, 96);
		public static int Faces_Per_Row = 4;

        public static int map_max_depth = 32;
		public static int map_max_x = 256;
		public static int map_max_y = 256;
		public static int new_water_subdivisions = 15;

        public static int starting_inventory_size = 20;

        public static int map_border = 16;

        public static int maxitile_size_X = 4;
        public static int maxitile_size_Y = 4;
        public static int chunk_size = 8;

        public static Matrix spriteset_map_transform = Matrix.Identity;

        /// <summary>
        /// Writing this public backing field directly bypasses the change_gui_visibility
        /// notification.
        /// </summary>
        public static bool _interface_hud_visible = true;
        public static bool interface_hud_visible
        {
            get
            {
                return _interface_hud_visible;
            }
            set
            {
                // Setting the same value again returns early, so the callback fires only on a real
                // change.
                if (_interface_hud_visible == value)
                    return;

                _interface_hud_visible = value;
				// A null callback is allowed; the new value is still stored.
				if (change_gui_visibility != null)
					change_gui_visibility(_interface_hud_visible);
            }
        }

        public static float empty_radius_around_doors = 5;
        public static int fogofwar_texture_size = 128;
        public static int default_line_height = 24;

        public static float overscan = 100;

        public static float SceneScale = 1;

        public static int loot_aggregation_min_count = 50;
        public static int loot_aggregation_max_radius = 4;

        public static float inventory_item_move_animation_duration = 0.35f;

        public static int MapCloudsDx = 22;
        public static int MapCloudsDy = 18;

		/// <summary>
		/// Four zero-filled slots; nothing here writes them.
		/// </summary>
		public static int[] defaultSafezoneScreenSpace = new int[4];

        //Options
        public static int ui_background = 0;
        public static int ui_recolor = 0;
        public static bool options_reduce_flashes = false;

        /// <summary>
        /// A change to defaultSampler reaches scalingSampler only at the next
        /// refresh_active_sampler call, and only while pixel_perfect is off.
        /// </summary>
        public static SamplerState defaultSampler = SamplerState.AnisotropicClamp;
        public static SamplerState scalingSampler = SamplerState.PointClamp;

    }
}
