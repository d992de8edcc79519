/*
 * Draws a debug overlay with three modes: frame timings (0), content held in memory (1) and memory
 * sensor readings (2). The right-control hotkeys choose a mode, and pressing the current mode's
 * key again cycles its submode. Plus and minus halve or double the sampling interval. refresh_rate
 * routes that interval to the timing or memory collector matching the mode. DrawEnabled opens one
 * SpriteBatch pass, draws the mode's panel from the cached per-name dictionaries, then the header
 * lines, and the help text while F10 is held. The memory view stacks proportional bars. The
 * content view shows a graph, totals and, per submode, bins listed with their largest items in
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Scene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Color = Microsoft.Xna.Framework.Color;
using Performance = PELRILOR.Base.Performance;

namespace DoomAndDestiny3
{
    class View_Performance : View_Special
    {
        private int next_timer_color_index = 0;
        private int next_memory_color_index = 0;
        private int next_memory_content_color_index = 0;

        /// <summary>
        /// 0, 1 or 2. It selects the panel drawn and which collector refresh_rate reads and writes.
        /// </summary>
        public int mode = 0;
        /// <summary>
        /// Cycles 0, 1, 2. In the content view, 0 shows the graph and totals, 1 adds the bin lists,
        /// and 2 shows the lists without the graph.
        /// </summary>
        public int submode = 0;


        /// <summary>
        /// Drawn in the content view at (graph_x, graph_y) when non-null and submode is below 2.
        /// </summary>
        private RenderTarget2D graph_rt;
        private RenderTarget2D old_graph_rt;
        private int graph_nframes_visibile = 0;
        private int max_memory = 0;
        private float max_time_ms = 0f;
        private float old_var_to_monitor = 0f;


        /// <summary>
        /// Frames between samples, shown as "1/N frames". Any mode other than 0 or 1 uses the
        /// garbage rate.
        /// </summary>
        public int refresh_rate
        {
            get
            {
                if (mode == 0)
                {
                    return Performance.TC.timer_refresh_rate;
                }
                else if (mode == 1)
                {
                    return MC.content_refresh_rate;
                }
                else
                {
                    return MC.garbage_refresh_rate;
                }
            }
            private set
            {
                if (mode == 0)
                {
                    Performance.TC.timer_refresh_rate = value;
                }
                else if (mode == 1)
                {
                    MC.content_refresh_rate = value;
                }
                else
                {
                    MC.garbage_refresh_rate = value;
                }
            }
        }
        #region Custom methods

        /// <summary>
        /// Per-name entry for the overlay; f is its share of the total, and color is its bar and
        /// legend colour.
        /// </summary>
        class TimerView
        {
            public double f;
            public Color color;
            public Bench_Element_TIME timer;
        }

        class MemoryView
        {
            public double f;
            public Color color;
            public Bench_Element_MEM sensor;
        }

        class MemoryContentView
        {
            public double f;
            public Color color;
            public String name;
            public int size;
            public int count;
            /// <summary>
            /// Drawn from the last element backwards, so the final entries appear first under the
            /// bin heading.
            /// </summary>
            public List<Tuple<string, int>> largest_items = new List<Tuple<string, int>>();
        }
        #endregion

        /// <summary>
        /// Keyed by display name; the draw methods iterate these in dictionary order.
        /// </summary>
        Dictionary<string, TimerView> timers_cached_size = new Dictionary<string, TimerView>();
        Dictionary<string, MemoryView> memory_cached_size = new Dictionary<string, MemoryView>();
        Dictionary<string, MemoryContentView> memory_content_cached_size = new Dictionary<string, MemoryContentView>();

        Dictionary<string, Color> timers_legend_colors = new Dictionary<string, Color>();
        Dictionary<string, Color> memory_legend_colors = new Dictionary<string, Color>();

        Dictionary<string, Color> memory_content_colors = new Dictionary<string, Color>();

        #region draw values

        int timer_bar_width = 32;
        int memory_bar_width = 32;
        

        List<MemoryContentView> memory_bins_sorted = new List<MemoryContentView>();


        /// <summary>
        /// Screen position of the graph render target and the horizontal pixel spacing between
        /// graph samples.
        /// </summary>
        int graph_x = 128;
        int graph_y = 64;
        int graph_step_x = 16;
        List<int> memory_at_graph_frame = new List<int>() { 0 };
        List<float> time_at_graph_frame = new List<float>() { 0f };
        #endregion

        public View_Performance(SpriteBatch spriteBatch) : base(spriteBatch)
        {
        }

        #region Basic methods
        protected override string NAME
        {
            get
            {
                return "PerformanceView";
            }
        }
        protected override string DEBUG_HELP_TEXT
        {
            get
            {
                return 
@"CTRL-F10 DISABLE PERF MODE
RCTRL-F2 FRAME TIMINGS
RCTRL-F3 CONTENT IN MEMORY
RCTRL-F4 NEW MEMORY ALLOC
RCTRL-F2-F3-F4 CYCLE VIEW
RCTRL-'+' INCREASE SAMPLING
RCTRL-'-' REDUCE SAMPLING"
                   ;
            }
        }

        protected override HotkeyOperation[] operations_enabled
        {
            get
            {
                return new HotkeyOperation[]
                {
                    new HotkeyOperation(Keys.LeftControl,Keys.F10,Disable),
                    new HotkeyOperation(Keys.RightControl,Keys.F2,SetFrameTimings),
                    new HotkeyOperation(Keys.RightControl,Keys.F3,SetContentMemory),
                    new HotkeyOperation(Keys.RightControl,Keys.F4,SetNewMemoryAlloc),
                    new HotkeyOperation(Keys.RightControl,Keys.OemPlus,IncreaseSamplingRate),
                    new HotkeyOperation(Keys.RightControl,Keys.Add,IncreaseSamplingRate),
                    new HotkeyOperation(Keys.RightControl,Keys.OemMinus,DecreaseSamplingRate),
                    new HotkeyOperation(Keys.RightControl,Keys.Subtract,DecreaseSamplingRate),
                };
            }
        }

        protected override int signature_switch_id => 139;
        /// <summary>
        /// Debug speed control is allowed only while this view is enabled; Enable turns it back on.
        /// </summary>
        internal override void Disable()
        {
            base.Disable();
            SceneManager.can_debug_speed = false;
        }


        internal override void Enable()
        {
            base.Enable();
            SceneManager.can_debug_speed = true;
        }


        protected override void UpdateEnabled()
        {
            // Reread each update so scene_map follows scene changes; the help text shows only
            // while F10 is held down.
            scene_map = SceneManager.scene as Scene_Map;
            showing_help = InputManager.keyPress(Keys.F10);

        }

        #endregion
        #region change mode commands
        void SetFrameTimings()
        {
            cycle_mode(0);
        }

        
        void SetContentMemory()
        {
            cycle_mode(1);
        }

        void SetNewMemoryAlloc()
        {
            cycle_mode(2);
        }

        /// <summary>
        /// Switching to a different mode starts at submode 0 and resets sampling. For example, from
        /// mode 0, F3 gives mode 1, submode 0; pressing F3 again gives submode 1, then 2, then 0.
        /// </summary>
        void cycle_mode(int v)
        {
            if (mode != v)
            {
                mode = v;
                submode = 0;
                reset_view();
            }
            else
            {
                submode = (submode + 1) % 3;
            }
        }

        
        void reset_view()
        {
            // Mode has already been assigned, so 600 goes to the newly selected collector.
            this.refresh_rate = 600;
        }
        #endregion
        #region sampling commands

        void DecreaseSamplingRate()
        {
            // Doubles the frames between samples, so sampling gets rarer: 600 becomes 1200, with
            // no upper limit.
            this.refresh_rate = this.refresh_rate * 2;
        }

        void IncreaseSamplingRate()
        {
            // Halves the interval with a floor of 1: 600, 300, 150, 75, 37, 18, 9, 4, 2, 1, then
            // it stays at 1.
            this.refresh_rate = Math.Max(1, this.refresh_rate / 2);
        }

        #endregion
        protected override void DrawEnabled()
        {
            if (Font.default_spritefont == null) return;

            var font = Font.default_spritefont;
            spriteBatch.Begin();
            int y = 12;

            switch (mode)
            {
                case 0:
                    draw_timers_view();
                    break;

                case 1:
                    draw_content_view();
                    break;

                case 2:
                    draw_memory_view();
                    break;
            }
            DrawText(spriteBatch, font, "PERFORMANCE MODE ENABLED, HOLD F10 FOR HELP", new Rectangle(12, y, 512, 32));
            y += 30;
            DrawText(spriteBatch, font, String.Format("Sampling rate is 1/{0} frames", this.refresh_rate), new Rectangle(12, y, 512, 32));
            y += 30;
            // Shows "No" when there is no scheduler, otherwise the number of its entries.
            DrawText(spriteBatch, font, (GameLogic.event_scheduler == null ? "No" : GameLogic.event_scheduler.Count().ToString())
               + " schedules running", new Rectangle(12, y, 512, 32));
            y += 30;
            if (showing_help == true)
            {
                DrawText(spriteBatch, font, DEBUG_HELP_TEXT, new Rectangle(12, y, 512, 32));
            }

            spriteBatch.End();
        }

        private void draw_timers_view()
        {
          
        }

        private void draw_memory_view()
        {
            // The bar column starts at y 24, is window_height - 48 tall, and sits 628 px left of
            // the right-edge bar slot. Legend rows of 28 px start 512 px further left.
            int gg_ypos = 24;
            int bar_width = memory_bar_width;
            int gg_xpos = GraphicSettings.window_width - bar_width - 24 - 628;
            int gg_height = GraphicSettings.window_height - 48;

            double pending_error = 0;
            int row = 0;


            Color bg_color = new Color(0, 0, 0, 196);

            // Backing panel for the legend, one 28 px row per sensor.
            spriteBatch.Draw(Graphics.mono, new Rectangle(gg_xpos - 512, gg_ypos, 512 + bar_width + 4, memory_cached_size.Count * 28), color: bg_color);
            foreach (KeyValuePair<string, MemoryView> kvp in memory_cached_size)
            {
                MemoryView tv = kvp.Value;

                // Carries the fractional pixel into the next segment so the stacked heights stay
                // within one pixel of f × gg_height. For example, with height 500 and three shares
                // of 0.333, the segments are 166, 167 and 166.
                int gg_child_height = (int)(tv.f * gg_height + pending_error);
                pending_error = tv.f * gg_height + pending_error - gg_child_height;

                spriteBatch.Draw(Graphics.mono, new Rectangle(gg_xpos, gg_ypos, bar_width, gg_child_height), color: tv.color);

                var lx = gg_xpos - 512;
                spriteBatch.Draw(Graphics.mono, new Rectangle(lx, row * 28 + 24 - 2, 24, 24), color: tv.color);


                lx += 28;
                // The sensor's stopped average is shown divided by 1024, with three decimals.
                spriteBatch.DrawString(Font.default_spritefont, String.Format("{0}: {1:0.000}",
                                kvp.Key, tv.sensor.stopped_average / 1024),
                                new Vector2(lx, (row++) * 28 + 24),
                                Color.White);


                gg_ypos += gg_child_height;
            }
        }

        private void draw_content_view()
        {
            #region graph
            // With SpriteBatch's default premultiplied alpha blending, a tint of 196 on every
            // channel draws the graph at about 77% opacity.
            if (graph_rt != null && this.submode < 2)
            {
                byte color_code = 196;
                spriteBatch.Draw(graph_rt, new Vector2(graph_x, graph_y), new Color(color_code, color_code, color_code, color_code));
            }
            #endregion

            var bg_color = new Color(0, 0, 0, 196);
            spriteBatch.Draw(Graphics.mono, new Rectangle(GraphicSettings.window_width - 512, 12, 512, 24), color: bg_color);

            // The pool share is a double division, so a zero total gives NaN or infinity rather
            // than throwing.
            spriteBatch.DrawString(Font.default_spritefont, String.Format("Total Content:{0:0.00} MB ({1:0.0%} IN POOL)",
                                MC.totalContentMemory / 1024.0 / 1024.0,
                                (double)MC.totalContentMemoryInPool / (double)MC.totalContentMemory
                                ),
                                new Vector2(GraphicSettings.window_width - 512, 12),
                                Color.White);

            if (this.submode == 0) return;


            // pos_x (32) is used as the vertical origin of the rows: pos_y = row × 28 + pos_x.
            int xpos = 32, pos_x = xpos, bar_width = memory_bar_width, timings_xpos_base = GraphicSettings.window_width - bar_width - 24;
            int row = 0;
            int col = 1;
            
            double grow_multiplier;
            double curr_f;
            int items_to_draw;
            int num_bins = memory_content_cached_size.Count;



            // Bins with no largest items get no item rows, so their share is handed to the others.
            // For example, if those bins sum to f = 0.25, the multiplier is 1 / 0.75 ≈ 1.333.
            grow_multiplier = 1.0 / (1 - memory_content_cached_size.Where(x => x.Value.largest_items.Count == 0).Sum(x => x.Value.f));

            foreach (var kvp in memory_content_cached_size)
            {
                var bin = kvp.Value;
                // Item rows come from a budget of 80 - num_bins, split by the scaled share and
                // capped by the list length. For example, with 10 bins, f = 0.3 and a multiplier
                // of 1.333, ceil(0.3 × 1.333 × 70) = 28 rows.
                items_to_draw = (int)Math.Min(Math.Ceiling(bin.f * grow_multiplier * (80 - num_bins)), bin.largest_items.Count);

                int pos_y = row * 28 + pos_x;
                // When a bin's heading and items would pass window_height - 24, it starts a new
                // column at the top.
                if (pos_y + (items_to_draw + 1) * 28 > GraphicSettings.window_height - 24)
                {
                    row = 0;
                    col++;
                    pos_y = row * 28 + pos_x;
                }

                // Columns step leftward by 516 px. Column 1 sits at window_width - bar_width - 24
                // - 516.
                int timings_xpos = timings_xpos_base - col * (508 + 8);
                spriteBatch.Draw(Graphics.mono, new Rectangle(timings_xpos, pos_y - 4, 508, (1 + items_to_draw) * 28 - 2), color: bg_color);


                int lx = timings_xpos;
                spriteBatch.Draw(Graphics.mono, new Rectangle(lx, pos_y - 2, 24, 24), color: bin.color);


                lx += 28;
                spriteBatch.DrawString(Font.default_spritefont, String.Format("[{3:0.0%}] {0}: ({1}) {2:0.00} MB",
                                    kvp.Key, bin.count, bin.size / 1024f / 1024f, bin.f),
                                    new Vector2(lx, pos_y),
                                    Color.White);



                row++;
                pos_y = row * 28 + pos_x;

                for (int i = 0; i < items_to_draw; i++)
                {
                    var de = bin.largest_items[bin.largest_items.Count - 1 - i];
                    spriteBatch.DrawString(Font.default_spritefont, String.Format(" -{0}: {1:0.000} MB",
                                    de.Item1, de.Item2 / 1024f / 1024f),
                                    new Vector2(lx, pos_y),
                                    Color.White);
                    row++;
                    pos_y = row * 28 + pos_x;
                }
            }
        }

        private void refresh_content_cached_data()
        {
            
        }

        private void refresh_timing_sensor_cached_data()
        {
   
        }

        private void refresh_memory_sensor_cached_data()
        {
           
        }
        #region unused
        protected override void DrawAlways()
        {
            
        }

        protected override void UpdateAlways()
        {
            
        }
        #endregion
  
    }

}
