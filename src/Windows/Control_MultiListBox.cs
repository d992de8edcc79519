/*
 * Shows a list of items as text rows with a scrollbar. It supports click, Shift-range and keyboard
 * selection, double-click or Enter activation, and Ctrl+R export of all items to a text file.
 * Setup copies the items and their display strings; Draw then paints the visible rows either
 * directly or, when USE_RT_LINE_CACHE is true, by copying them from bitmaps that each hold a fixed
 * block of rows. Those bitmaps are built by enumerators queued in Draw or Setup and advanced one
 * step per update call. They are stopped through a static flag shared by all instances. Every
 * selection change goes through select, which recenters the view, raises selectionChanged and
 * moves the window cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using Graphics = PELRILOR.Drawing.Graphics;
using PELRILOR.Game;
using PELRILOR.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using PELRILOR.Rpg;
using System.Text;
using System.IO;

namespace PELRILOR.Windows
{
    class Control_MultiListBox : Control_Scroll, IMultiSelectable, IMovableCursor
    {
        /// <summary>
        /// When set, ExportAsText names its file as this key plus ".txt"; otherwise it uses the
        /// control's ToString.
        /// </summary>
        public string list_unique_key = null;

        /// <summary>
        /// Assigning a list also resets item_max and row_max to its count, so the scroll range
        /// follows the list; the getter returns the same list object, not a copy.
        /// </summary>
        protected List<IListBoxItem> list
        {
            get => _list;
            set
            {
                _list = value;
                item_max = _list.Count;
                row_max = item_max;
            }
        }

        /// <summary>
        /// Raised by select after every selection change, with the selected indices and the
        /// matching items; dispose clears all handlers.
        /// </summary>
        public event Action<List<int>, List<IListBoxItem>> selectionChanged;

        protected List<int> selected_indices { get; set; }
        /// <summary>
        /// Extra rows that update_cursor_position includes in the cursor span together with
        /// selected_indices; cleared when a non-selectable row is chosen.
        /// </summary>
        protected List<int> soft_selection =new List<int>() ;

        /// <summary>
        /// Time of the last plain click, compared with InputSettings.DoubleClickTime to detect a
        /// second click on the already selected row.
        /// </summary>
        private DateTime last_click = DateTime.MinValue;

        const int cache_steps = 8;

        /// <summary>
        /// Display strings for _list by index, escape-converted in Setup; both drawing paths and
        /// both cache procedures read rows from here.
        /// </summary>
        private string[] textlist;
        /// <summary>
        /// Bitmaps of pre-drawn rows, where entry n holds the block starting at row n *
        /// lines_per_file; a missing entry is drawn as blank rows. Null means Draw must rebuild the
        /// cache.
        /// </summary>
        private List<AdvancedBitmap> rt_line_cache;
        /// <summary>
        /// Each cache bitmap is this tall, so lines_per_file is cache_height / line_height rounded
        /// down; with line_height 16 that gives 8 rows per bitmap.
        /// </summary>
        const int cache_height = 128;
        const int cache_width = 1024;

        /// <summary>
        /// Static, so one flag is shared by every list box; it is set before procedures are drained
        /// and reset by the procedure that sees it at its next resume.
        /// </summary>
        static bool rt_line_cache_stopping;

        /// <summary>
        /// The cache procedure that update currently advances, one MoveNext per call; other
        /// procedures wait in queued_procedures until it finishes.
        /// </summary>
        private IEnumerator<int> current_procedure = null;
        private Queue<IEnumerator<int>> queued_procedures = null;

        /// <summary>
        /// Add mode selects every row between this anchor and the new index, and up/down without
        /// Shift move from it.
        /// </summary>
        int first_value = -1; //used for range selection
        /// <summary>
        /// Index of a row that was chosen but isn't Selectable, or -1; the cursor is drawn on that
        /// row alone and arrow keys move from it.
        /// </summary>
        int non_selectable_hint = -1;
        /// <summary>
        /// Clicks go to on_listClick and the accept key goes to Control_MultiListBox_return_key.
        /// </summary>
        public Control_MultiListBox() : base()
        {
            selected_indices = new List<int>();
            clicked_handler += on_listClick;
            accept_pressed += Control_MultiListBox_return_key;
        }

        /// <summary>
        /// Stored cache bitmaps are released and pending cache procedures are drained through
        /// clear_line_cache_rt before the base control is disposed.
        /// </summary>
        public override void dispose()
        {
            list.Clear();
            textlist = null;
            soft_selection = null;
            clear_line_cache_rt();
            rt_line_cache = null;
            selectionChanged = null;
            base.dispose();
        }

        /// <summary>
        /// Disposes the stored bitmaps, then runs each unfinished procedure to its end with the
        /// stop flag set. A suspended procedure therefore discards the bitmap it holds instead of
        /// storing it, and resets the flag on the way out.
        /// </summary>
        void clear_line_cache_rt()
        {
            if (rt_line_cache != null)
            {
                foreach (var bmp in rt_line_cache)
                {
                    bmp.dispose();
                }
                rt_line_cache.Clear();
            }
            // The running procedure is resumed with the flag set, and its flag check after the
            // current yield ends it.
            if (current_procedure != null)
            {
                rt_line_cache_stopping = true;
                while (current_procedure.MoveNext()) ;
                current_procedure = null;
            }
            if (queued_procedures != null) 
            {
                while (queued_procedures.Count > 0)
                {
                    // Queued procedures may not have started yet, so each one is run until it
                    // ends, which passes its flag check and resets the flag.
                    rt_line_cache_stopping = true;
                    var queued = queued_procedures.Dequeue();
                    while (queued.MoveNext()) ;
                }
                queued_procedures.Clear();
            }
        }

        /// <summary>
        /// Enter activates only the first selected item; the key is reported as handled even when
        /// nothing is selected.
        /// </summary>
        bool Control_MultiListBox_return_key()
        {
            if (selected_items.Count > 0) selected_items[0].OnDoubleClick();
            return true;
        }

        List<IListBoxItem> _list;

        /// <summary>
        /// Copies the items and rebuilds every display string. With an existing cache, a start
        /// index queues a repair of only those rows, with the end defaulting to the last row; for
        /// example, Setup(items, 5) redraws rows 5 to the end. Without a start index the cache is
        /// dropped, so Draw rebuilds it from scratch.
        /// </summary>
        public void Setup(IEnumerable<IListBoxItem> tempList, int invalidation_start = -1, int invalidation_end = -1)
        {
            this.list = tempList.ToList();

            textlist = _list.Select(x => x.ToString().convert_escape_characters_editor()).ToArray();

            if (rt_line_cache != null)
            {
                if (invalidation_start >= 0)
                {
                    if (invalidation_end < 0) invalidation_end = _list.Count() - 1;
                    this.queued_procedures.Enqueue(Start_Rt_line_repair_procedure(invalidation_start, invalidation_end));
                }
                else
                {
                    clear_line_cache_rt();
                    rt_line_cache = null;
                }
            }
            
            Invalidate();
        }

        /// <summary>
        /// Derived controls override this to true to draw rows from the bitmap cache instead of
        /// drawing text each frame.
        /// </summary>
        public virtual bool USE_RT_LINE_CACHE => false;

        /// <summary>
        /// The cursor is recomputed only when the control isn't already invalid and the call
        /// doesn't come from a child, so repeated calls don't redo it.
        /// </summary>
        public override void Invalidate(bool from_child = false)
        {
            if (!invalid && !from_child) update_cursor_position();
            base.Invalidate(from_child);
        }

        /// <summary>
        /// Maps the click to a row: with line_height 20, top_row 10 and pos.Y 45 it picks row 10 +
        /// 45 / 20 = 12, at most page_row_max rows below the top. Shift extends a range from the
        /// anchor, a second click on the first selected row within the double-click time activates
        /// that row, and Ctrl also calls toggle_collapse.
        /// </summary>
        void on_listClick(object sender, EventClickArgs arg)
        {
            var pos = arg.click_pos;
            arg.Consumed = true;

            // Clicks on the scrollbar only scroll and leave the selection unchanged.
            if (scrollbar_hit(pos)) return;

            int index = this.top_row + System.Math.Min(pos.Y / line_height, this.page_row_max);

            if (InputManager.keyHold(Keys.LeftShift) || InputManager.keyHold(Keys.RightShift))
            {
                select(index, SelectionMode.Add);
                return;
            }

            if (this.selected_indices.Count > 0 && this.selected_indices[0] == index && DateTime.Now < last_click + InputSettings.DoubleClickTime)
            {
                selected_items[0].OnDoubleClick();
            }
            else
            {
                select(index, SelectionMode.Select);

                if (InputManager.keyHold(Keys.LeftControl)) toggle_collapse(index);
            }
            // Shift clicks return earlier and don't reset the double-click timer.
            last_click = DateTime.Now;
        }

        /// <summary>
        /// Hook for derived lists; the base list does nothing on Ctrl-click.
        /// </summary>
        protected virtual void toggle_collapse(int index)
        {
        }

        /// <summary>
        /// Paints the background and the visible rows, then the base control and scrollbar. The
        /// cached path copies row blocks out of the cache bitmaps; the other path draws each
        /// visible string with draw_text_ex.
        /// </summary>
        internal override void Draw(PELRILOR.Base.Rect draw_rect)
        {
            if (!visible)
            {
                return;
            }

            // Text is kept out of the scrollbar strip on the right.
            if (scrollbar_visible) draw_rect.width -= scrollbar_width;

            // Half the difference between the window's row height and this control's; the
            // background fill is shifted up by it, so heights 24 and 20 give 2 pixels.
            int font_dy = (window.line_height - line_height) / 2;

            if (this.USE_RT_LINE_CACHE)
            {
                int lines_per_file = cache_height / line_height;

                if (rt_line_cache == null)
                {
                    // Ceiling division: 20 rows at 8 per bitmap need (20 + 7) / 8 = 3 bitmaps.
                    int number_of_files = (textlist.Length + (lines_per_file - 1)) / lines_per_file;

                    rt_line_cache = new List<AdvancedBitmap>(number_of_files);

                    var enumerator = this.Start_Rt_line_cache_procedure();
                    // The first MoveNext only reaches the initial yield, so no bitmap is drawn
                    // inside Draw; update then builds one bitmap per call.
                    enumerator.MoveNext();

                    // A new queue replaces any old one, and only the base is drawn this frame,
                    // leaving rows blank until bitmaps arrive.
                    queued_procedures = new Queue<IEnumerator<int>>();
                    queued_procedures.Enqueue(enumerator);

                    base.Draw(draw_rect);
                    return;
                }

                //draw text
                window.change_color(window.normal_color);
                draw_rect.y -= font_dy;
                window.contents.fill_rect(draw_rect, standard_back_color);
                draw_rect.y += font_dy;

                int bottom_border = draw_rect.y;
                window.contents.begin_batch(false);

                int max_row = this.top_row + this.page_row_max;

                // Walks the visible rows one bitmap block at a time. With 8 rows per bitmap,
                // top_row 5 and 10 visible rows, it copies rows 5-7 from bitmap 0 (src_y 80 at
                // line_height 16), then rows 8-14 from bitmap 1.
                for (int i = this.top_row; i < max_row;)
                {
                    int cache_index = i / lines_per_file;

                    var bmp = rt_line_cache.ElementAtOrDefault(cache_index);
                    int begin_bmp_index = cache_index * lines_per_file;
                    int end_bmp_index = begin_bmp_index + lines_per_file;
                    int written_lines = System.Math.Min(max_row, end_bmp_index) - i;

                    // Bitmaps not built yet leave their rows blank but still advance the drawing
                    // position.
                    if (bmp == null) //placeholder
                    {
                        i += written_lines;
                        bottom_border += written_lines * line_height;
                    }
                    else
                    {
                        int display_height = written_lines * line_height;

                        // 4 pixels of margin on each side, matching the immediate-mode path.
                        int display_width = draw_rect.width - 8;

                        int src_y = (i % lines_per_file) * line_height;
                        int src_x = 0;
                        int dst_x = draw_rect.x + 4;
                        int dst_y = bottom_border;

                        window.contents.blt(dst_x, dst_y, bmp, new Rect(src_x, src_y, display_width, display_height));
                        i += written_lines;
                        bottom_border += written_lines * line_height;
                    }
                }
                window.contents.end_batch();
            }
            else //draw text at immediate mode
            {
                window.change_color(window.normal_color);
                draw_rect.y -= font_dy;
                window.contents.fill_rect(draw_rect, standard_back_color);
                draw_rect.y += font_dy;

                int bottom_border = draw_rect.y;
                // Each visible string is drawn at its row inside one draw-over block, which is
                // ended after the loop.
                Graphics.prepare_draw_over("Draw", window.contents, true, true);
                foreach (var text in textlist.Skip(top_row).Take(page_row_max))
                {
                    window.draw_text_ex(draw_rect.x + 4, bottom_border, text, draw_rect.width - 8, line_height, 0, true, line_height);
                    bottom_border += line_height;
                }
                Graphics.end_draw_over();
            }
            base.Draw(draw_rect);
        }

        /// <summary>
        /// Builds the cache from the first missing bitmap onward, drawing one block of rows per
        /// resume. A finished bitmap is stored only when the enumerator is resumed after yielding
        /// it; if the stop flag is set at that point, it and the stored bitmaps are disposed
        /// instead.
        /// </summary>
        IEnumerator<int> Start_Rt_line_cache_procedure()
        {
            yield return 0;//delayed procedure needed for cache interaction

            // Stopped before any drawing: the shared flag is reset so that the next procedure
            // isn't stopped too.
            if (rt_line_cache_stopping)
            {
                rt_line_cache_stopping = false;
                yield break;
            }

            int lines_per_file = cache_height / line_height;
            int number_of_files = (textlist.Length + (lines_per_file - 1)) / lines_per_file;
            int line_indx = 0;
            for (int i = 0; i < number_of_files; ++i)
            {
                var bmp = rt_line_cache.ElementAtOrDefault(i);

                if (bmp == null)
                {
                    AdvancedBitmap abmp = new AdvancedBitmap(cache_width, cache_height, 0);

                    abmp.begin_batch(true);

                    //write to file
                    int lines_to_write = System.Math.Min(lines_per_file, textlist.Length - i * lines_per_file);
                    // The last block can be short: with 20 rows and 8 per bitmap, block 2 gets 20
                    // - 16 = 4 rows.
                    for (int j = 0; j < lines_to_write; ++j)
                    {
                        line_indx = j + i * lines_per_file;
                        abmp.draw_text_ex(0, j * line_height, textlist[line_indx], cache_width, line_height, 0, true, line_height);
                    }

                    abmp.end_batch();
                    // Requests a redraw; the bitmap appears once it is stored on the next resume.
                    this.Invalidate();

                    //save and yield
                    yield return line_indx;
                    if (rt_line_cache_stopping)
                    {
                        abmp.dispose();
                        foreach (var b in rt_line_cache) b.dispose();
                        rt_line_cache.Clear();
                        rt_line_cache_stopping = false;
                        yield break;
                    }

                    // Replaces the slot when it exists, otherwise appends.
                    if (rt_line_cache.Count > i) rt_line_cache[i] = abmp;
                    else rt_line_cache.Add(abmp);
                }
            }
        }

        /// <summary>
        /// Redraws only rows invalidation_start to invalidation_end inclusive, one cache bitmap per
        /// resume, reusing an existing bitmap or creating one for a missing block. The range is
        /// turned into local rows per bitmap: with 8 rows per bitmap and rows 5..12, bitmap 1 gets
        /// local_start 0 and local_end 12 - 8 = 4, which are rows 8 to 12.
        /// </summary>
        IEnumerator<int> Start_Rt_line_repair_procedure(int invalidation_start, int invalidation_end)
        {
            int iv_start = invalidation_start;
            int iv_end = invalidation_end;
            
            yield return 0;//delayed procedure needed for cache interaction

            if (rt_line_cache_stopping)
            {
                rt_line_cache_stopping = false;
                yield break;
            }

            int lines_per_file = cache_height / line_height;
            int number_of_files = (textlist.Length + (lines_per_file - 1)) / lines_per_file;
            int line_indx = 0;
            int first_file = invalidation_start / lines_per_file;
            int last_file = invalidation_end / lines_per_file;
            for (int i = first_file; i < last_file+1; ++i)
            {
                AdvancedBitmap abmp = this.rt_line_cache.ElementAtOrDefault(i);

                bool placeholder = abmp == null;
                if (placeholder)
                {
                    abmp = new AdvancedBitmap(cache_width, cache_height, 0);
                }
                
                int local_start = Math.Max(0, invalidation_start - i * lines_per_file);
                int local_end = Math.Min(lines_per_file, invalidation_end - i * lines_per_file);
                int local_size = local_end - local_start + 1;

                if (!placeholder)
                {
                    // Existing bitmaps have the affected rows erased before redrawing; a new
                    // bitmap starts empty.
                    abmp.clear_rect(new Rect(0, local_start * line_height + 1, cache_width, line_height * local_size + 1));
                }

                abmp.begin_batch(true);

                //write to file
                int lines_to_write = local_end;
                for (int j = local_start; j <= lines_to_write; ++j)
                {
                    
                    line_indx = j + i * lines_per_file;
                    // Rows past the end of textlist are left blank, which covers a list that has
                    // become shorter.
                    if (line_indx < textlist.Length)
                    {
                        abmp.draw_text_ex(0, j * line_height, textlist[line_indx], cache_width, line_height, 0, true, line_height);
                    }
                }

                abmp.end_batch();
                this.Invalidate();

                //save and yield
                yield return line_indx;
                // Same stop handling as the build procedure: the pending bitmap and all stored
                // ones are disposed.
                if (rt_line_cache_stopping)
                {
                    abmp.dispose();
                    foreach (var b in rt_line_cache) b.dispose();
                    rt_line_cache.Clear();
                    rt_line_cache_stopping = false;
                    yield break;
                }

                if (rt_line_cache.Count > i) rt_line_cache[i] = abmp;
                else rt_line_cache.Add(abmp);
            }
        }

        /// <summary>
        /// Selects by item; an item that isn't in the list is ignored.
        /// </summary>
        internal void select(IListBoxItem preSelectedFile, SelectionMode mode)
        {
            int index = _list.IndexOf(preSelectedFile);
            if (index == -1) return;
            select(index, mode);
        }

        /// <summary>
        /// Clamps the index into [0, item_max - 1] and forces Select mode when nothing is selected
        /// yet. Select replaces the selection with one row and makes it the anchor, but a
        /// non-selectable row stays unselected and is only marked by non_selectable_hint. Add
        /// selects every row between the anchor and the index, so anchor 3 and index 6 give 3, 4,
        /// 5, 6, calling OnSelect on each.
        /// </summary>
        internal void select(int index, SelectionMode mode)
        {
            non_selectable_hint = -1;
            index = System.Math.Max(System.Math.Min(index, item_max - 1), 0);
            if (this.selected_indices.Count == 0)
            {
                mode = SelectionMode.Select;
            }
            switch (mode)
            {
                case SelectionMode.Select:
                    // Only true for an empty list, where the clamp yields 0 and item_max is 0.
                    if (index >= item_max) return;
                    first_value = index;
                    selected_indices = new List<int>() { index };
                    if(selected_items[0].Selectable)
                    {
                        _list[index].OnSelect();
                    }
                    else
                    {
                        this.soft_selection.Clear();
                        this.selected_indices.Clear();
                        non_selectable_hint = index;
                    }
                    break;
                case SelectionMode.Add:
                    // An anchor outside the list falls back to the new index, giving a one-row
                    // range.
                    if (first_value < 0 || first_value >= item_max) first_value = index;

                    int min = System.Math.Min(index, first_value);
                    int max = System.Math.Max(index, first_value);

                    selected_indices.Clear();
                    for (int i = min; i <= max; ++i)
                    {
                        selected_indices.Add(i);
                        _list[i].OnSelect();
                    }
                    break;
            }

            // Runs after every selection change, including a non-selectable pick that left the
            // selection empty.
            CenterOn(index);
            selectionChanged?.Invoke(selected_indices, selected_items);
            update_cursor_position();
        }

        /// <summary>
        /// Advances the cache procedures one step per frame, taking the next queued one once the
        /// current one finishes.
        /// </summary>
        public override void update()
        {
            if (queued_procedures != null)
            {
                if (current_procedure == null && queued_procedures.Count > 0)
                {
                    current_procedure = queued_procedures.Dequeue();
                }

                if (current_procedure != null)
                {
                    if (!current_procedure.MoveNext()) current_procedure = null;
                }
            }

            base.update();

            // Ctrl+R exports the list while this control is selected and active.
            if (selected && active && InputManager.keyHold(Keys.LeftControl) && InputManager.keyboardTrigger(0, Keys.R))
            {
                ExportAsText();
            }
        }

        /// <summary>
        /// Writes each item's ToString on its own line; File.CreateText resolves the name against
        /// the current directory and overwrites any existing file.
        /// </summary>
        private void ExportAsText()
        {
            var sb = new StringBuilder();
            foreach (var item in _list)
            {
                sb.AppendLine(item.ToString());
            }
            string filename = this.ToString() + ".txt";
            if (list_unique_key != null) filename = list_unique_key + ".txt";
            using (StreamWriter file = File.CreateText(filename))
            {
                file.Write(sb.ToString());
            }
            this.window.show_feedback("List exported to file :" + filename);
        }

        /// <summary>
        /// Places the window cursor over the visible selected rows. The span runs from the lowest
        /// to the highest index in either selection list, clipped to the page: with top_row 10, 8
        /// visible rows and rows 5..12 selected, it covers rows 10 to 12. With nothing selected it
        /// returns without touching the cursor; a selection wholly off the page clears it.
        /// </summary>
        protected void update_cursor_position()
        {
            // A non-selectable pick gets a one-row cursor when that row is on the page.
            if (non_selectable_hint >= 0 && non_selectable_hint - top_row >= 0 && non_selectable_hint - top_row < page_row_max)
            {
                window.cursor_rect.set(global_window_rect.x + 4,
                    global_window_rect.y + (line_height * (non_selectable_hint - top_row)),
                    global_window_rect.width - 8 - scrollbar_width,
                    line_height + 4);
                this.window.cursor_alpha_base = cache_height;
                return;
            }

            int soft_min = soft_selection.Count > 0 ? soft_selection.Min() : int.MaxValue;
            int hard_min = selected_indices.Count > 0 ? selected_indices.Min() : int.MaxValue;
            int soft_max = soft_selection.Count > 0 ? soft_selection.Max() : int.MinValue;
            int hard_max = selected_indices.Count > 0 ? selected_indices.Max() : int.MinValue;

            int display_min = System.Math.Max(System.Math.Min(soft_min, hard_min), this.top_row);
            int display_max = Math.Min(System.Math.Max(soft_max, hard_max), this.top_row + page_row_max - 1);

            // When both lists are empty, display_max is int.MinValue here.
            if (display_max < 0) return;

            if (display_max - display_min < 0)
            {
                window.cursor_rect.empty();
                return;
            }

            Control.ForceSelect(this.window.player_index, this);

            //set cursor rect
            window.cursor_rect.set(global_window_rect.x + 4,
                global_window_rect.y + (line_height * (display_min - top_row)),
                global_window_rect.width - 8 - scrollbar_width,
                (display_max - display_min + 1) * line_height + 4);

            Rectangle cursor_rect = window.cursor_rect;

            // The rectangle is also clipped to the control's top and bottom edges.
            if (cursor_rect.Bottom < global_window_rect.y ||
                cursor_rect.Y > this.global_window_rect.bottom)
            {
                window.cursor_rect.empty();
            }

            if (cursor_rect.Y < this.global_window_rect.y)
            {
                window.cursor_rect.set(cursor_rect.X, global_window_rect.y, cursor_rect.Width, cursor_rect.Height + cursor_rect.Y - global_window_rect.y);
            }

            if (cursor_rect.Bottom > this.global_window_rect.bottom)
            {
                window.cursor_rect.set(cursor_rect.X, cursor_rect.Y, cursor_rect.Width, global_window_rect.bottom - cursor_rect.Y);
            }
            // selection_rect keeps a copy of the final cursor rectangle.
            if(selection_rect == null) selection_rect = new Rect();
            selection_rect.set(window.cursor_rect);
            this.window.cursor_alpha_base = 255;
        }

        /// <summary>
        /// Scrolls only when the index is off the page, placing it half a page below the top, then
        /// clamps top_row to [0, item_max - page_row_max]. With 100 rows and 10 per page, index 50
        /// gives top_row 45, and index 98 gives 93, clamped to 90.
        /// </summary>
        void CenterOn(int index)
        {
            int relative_index = index - top_row;
            int last_top_row = top_row;
            if (relative_index < 0 || relative_index >= this.page_row_max)
            {
                top_row = index - this.page_row_max / 2;
            }
            if (top_row > item_max - this.page_row_max) top_row = item_max - this.page_row_max;

            if (top_row < 0) top_row = 0;
            if (top_row != last_top_row) Invalidate();
        }

        /// <summary>
        /// The first call sets the anchor to row 0, and the Add call extends the range to the last
        /// row.
        /// </summary>
        public void selectAll()
        {
            select(0, SelectionMode.Select);
            select(item_max - 1, SelectionMode.Add);
        }

        /// <summary>
        /// Moves col_max rows down, from the anchor or, with Shift, from the last selected row so
        /// the range grows. Wrapping from the end to row 0 is allowed only for single-column lists:
        /// with 10 rows, row 9 wraps to (9 + 1) % 10 = 0.
        /// </summary>
        public override void cursor_down(bool wrap, bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            // After a non-selectable pick, the move starts from that row with Shift and from the
            // anchor without it.
            if(this.non_selectable_hint >= 0)
            {
                select(((shift_down ? non_selectable_hint : first_value) + col_max) % item_max, mode);
                return;
            }
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
                return;
            }
            int last_value = shift_down ? selected_indices.Last() : first_value;
            if (last_value < item_max - col_max || (wrap && col_max == 1))
            {
                select((last_value + col_max) % item_max, mode);
            }
        }

        public override void cursor_up(bool wrap, bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            if (this.non_selectable_hint >= 0)
            {
                // Adding item_max before the modulo keeps the result non-negative: from row 0 of
                // 10 rows, (0 - 1 + 10) % 10 = 9.
                select(((shift_down ? non_selectable_hint : first_value) - col_max + item_max) % item_max, mode);
                return;
            }
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
                return;
            }
            int first = shift_down ? selected_indices.First() : first_value;
            if (first >= col_max || (wrap && col_max == 1))
            {
                select((first - col_max + item_max) % item_max, mode);
            }
        }

        public override void cursor_right(bool wrap, bool shift_down)
        {
        }

        public override void cursor_left(bool wrap, bool shift_down)
        {
        }

        /// <summary>
        /// Scrolls one page and moves page_item_max rows past the last selected row, capped at the
        /// last row; when the last page is already showing, it jumps to the last row.
        /// </summary>
        public override bool cursor_pagedown(bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
            }
            else if (top_row + page_row_max < row_max)
            {
                top_row += page_row_max;
                select(System.Math.Min(selected_indices.Last() + page_item_max, item_max - 1), mode);
            }
            else
            {
                select(item_max - 1, mode);
            }
            return true;
        }

        /// <summary>
        /// Mirrors cursor_pagedown, moving up from the last selected row and stopping at row 0.
        /// top_row can drop below 0 here, and select's CenterOn clamps it back.
        /// </summary>
        public override bool cursor_pageup(bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
            }
            else if (top_row > 0)
            {
                top_row -= page_row_max;
                select(System.Math.Max(selected_indices.Last() - page_item_max, 0), mode);
            }
            else
            {
                select(0, mode);
            }
            return true;
        }

        public override void cursor_home(bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
                return;
            }

            if (top_row > 0)
            {
                top_row = 0;
                select(0, mode);
                return;
            }

            select(0, mode);
        }

        /// <summary>
        /// With nothing selected, row 0 is selected first and the method continues, so the last row
        /// ends up selected either way.
        /// </summary>
        public override void cursor_end(bool shift_down)
        {
            SelectionMode mode = shift_down ? SelectionMode.Add : SelectionMode.Select;
            if (this.selected_indices == null || selected_indices.Count == 0)
            {
                select(0, mode);
            }

            if (top_row + page_row_max < row_max)
            {
                top_row = row_max - page_row_max;
                select(item_max - 1, mode);
                return;
            }

            select(item_max - 1, mode);
        }

        public override void tab_pressed(bool reverse)
        {
        }

        /// <summary>
        /// List of selected IListBoxItems
        /// </summary>
        public List<IListBoxItem> selected_items => selected_indices.Select(i => i >= this.item_max ? null : _list[i]).ToList();

        /// <summary>
        /// Select replaces the selection with one row; Add selects the range from the anchor.
        /// </summary>
        internal enum SelectionMode
        {
            Select,
            Add
        }
    }
}
