/*
 * Shows a paged grid of arbitrary objects, each painted by a caller-supplied draw_method.
 * item_list holds every item; apply_filter builds filtered_to_unfiltered_map, the item_list
 * indices that are visible after filtering and sorting, and index and page refer to positions in
 * that map. items_per_row and items_per_page come from the control's size. item_rect,
 * index_from_position, hovering, Draw and calc_next_selection_from repeat the same centering math
 * (qw, qh), so hits, cursor and drawing line up. Selection always passes through
 * select_filtered_index or select_unfiltered_index, which set page, refresh the cursor, raise
 * on_select_ext and invalidate. The cursor_* overrides step through the grid and pages, hand off
 * to the base class when wrapping, and restore the starting index when check_valid rejects where
 * they land.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Drawing;
using PELRILOR.Game;

namespace PELRILOR.Windows {
    public class Control_SpriteGrid : Control_Selectable, IEnumerable<object> {
        public int item_height = 36, item_width = 36;
        public bool invalidate_on_select = true;

        /// <summary>
        /// Receives the newly selected item and then the previously selected one.
        /// </summary>
        public event System.Action<object, object> on_select_ext;
        /// <summary>
        /// Called once per visible cell with the item and the cell rect shrunk by 2 px on each
        /// side.
        /// </summary>
        Action<object, Rect> draw_method;
        /// <summary>
        /// Gets (item, pattern) and returns whether to keep the item; item 0 is kept without asking
        /// it.
        /// </summary>
        Func<object, string, bool> filter_method;
        public event System.Action double_click;
        /// <summary>
        /// Gaps between cells; half of each gap is placed before the first cell on its axis.
        /// </summary>
        internal int item_spacing_h;
        internal int item_spacing_v;
        public int page {
            get {
                return _page;
            }
            set {
                if(value != _page) {
                    // Clamped to 0..npages; assigning the current page does not repaint.
                    _page = Math.Max(0, Math.Min(value, npages));
                    Invalidate(false);
                }
            }
        }

        public int npages {
            get {
                // Example: 25 visible items at 10 per page give 24 / 10 + 1 = 3 pages; an empty
                // map gives -1 / 10 + 1 = 1, since integer division truncates toward zero.
                return ((filtered_to_unfiltered_map.Length - 1) / items_per_page) + 1;
            }
        }

        private int _index = 0;
        public int index { get { return _index; } }
        private int _page = 0;
        object[] item_list;
        /// <summary>
        /// Maps a filtered position to an item_list index; sorting reorders this array, not
        /// item_list.
        /// </summary>
        int[] filtered_to_unfiltered_map;
        /// <summary>
        /// Compares two item_list indices; used only when the filter pattern is non-empty.
        /// </summary>
        Func<int, int, int> sorting_method;
        /// <summary>
        /// When true, the selection is shown by the window cursor rect; otherwise Draw fills the
        /// selected cell light green.
        /// </summary>
        public bool use_cursor = false;


        public object selected_item {
            get {
                // index is -1 after unselect.
                if(index < 0)
                    return null;
                if(filtered_to_unfiltered_map.Length > index)
                    return item_list[filtered_to_unfiltered_map[index]];
                // A position past the filtered map falls back to the first item.
                return item_list[0];
            }
        }

        internal void select_unfiltered(int new_index) {
            // A negative not-found result is clamped to 0, which selects the first visible item.
            select_filtered_index(Math.Max(0, filtered_to_unfiltered_map.FindIndex(new_index)));
        }

        public int nitems {
            get {
                return filtered_to_unfiltered_map.Length;
            }
        }

        public void select_filtered_index(int new_index) {
            // Captured before the change so on_select_ext can report both items.
            object oldelem = selected_item;
            // The clamp uses the unfiltered count; selected_item covers positions past the
            // filtered map.
            _index = Math.Max(0, Math.Min(new_index, item_list.Length - 1));
            if(items_per_page == 0)
                return;
            // Example: index 23 at 10 per page gives page 2.
            page = _index / items_per_page;
            refresh_window_cursor();
            if(on_select_ext != null)
                on_select_ext(selected_item, oldelem);
            if(invalidate_on_select)
                Invalidate(false);
        }

        public void select(Predicate<object> predicate) {
            // Searches the unfiltered list; no match returns silently.
            int index = item_list.FindIndex(x => predicate(x));
            if(index < 0)
                return;
            var element = item_list.ElementAtOrDefault(index);
            select_unfiltered_index(index, element);
        }

        public void select(object element) {
            MyDebug.WriteLine(String.Format("select {0}", element), MyDebug.LogFlags.General);
            int index = item_list.FindIndex(element);
            if(index < 0)
                throw new IndexOutOfRangeException(String.Format("Element: {0} not found in itemlist", element));

            select_unfiltered_index(index, element);
        }

        private void select_unfiltered_index(int _unf_index, object element) {
            object oldelem = selected_item;
            int findex = filtered_to_unfiltered_map.FindIndex(_unf_index);
            // The item exists but is filtered out: index and page stay as they are, yet listeners
            // still get the requested element and the grid repaints.
            if(findex < 0) {
                if(on_select_ext != null)
                    on_select_ext(element, oldelem);
                if(invalidate_on_select)
                    Invalidate(false);
            } else {
                _index = findex;
                page = _index / items_per_page;
                refresh_window_cursor();
                if(on_select_ext != null)
                    on_select_ext(selected_item, oldelem);
                if(invalidate_on_select)
                    Invalidate(false);
            }
        }

        private void refresh_window_cursor() {
            if(use_cursor) {
                // The cursor rect is the cell grown by 2 px horizontally and 1 px vertically.
                selection_rect = item_rect(index);
                selection_rect.Inflate(2, 1);
                update_cursor_rect_after_selection_change(false);
                return;
            } else {
                // Without the cursor, the selection rect is kept empty so no cursor shows.
                if(selection_rect == null)
                    selection_rect = new Rect();
                else
                    selection_rect.empty();
            }
        }

        public Rect item_rect(int index) {
            // The window rect is cached on first use and reused afterwards.
            if(global_window_rect.is_Empty)
                global_window_rect = get_window_rect();
            Rect w = global_window_rect;
            // Turns the filtered index into a slot within the current page.
            var ipp = page * items_per_page;
            var nonpageindex = index - ipp;

            var rect = new Rect(0, 0, item_width, item_height);
            if(items_per_row == 0)
                return rect;
            // qw and qh center the block of cells; items_per_page / items_per_row is the row count
            // per page.
            var qw = (w.width - ((items_per_row) * (item_width + item_spacing_h))) / 2;
            var qh = (w.height - (items_per_page / items_per_row * (item_height + item_spacing_v))) / 2;
            // Example: width 200 and 36 px cells with 4 px spacing give 5 per row and qw 0; slot 7
            // is column 2, row 1, at x = w.x + 0 + 2 + 80.
            rect.x = w.x + qw + (item_spacing_h / 2) + ((item_width + item_spacing_h) * (nonpageindex % items_per_row));
            rect.y = w.y + qh + (item_spacing_v / 2) + ((item_height + item_spacing_v) * (nonpageindex / items_per_row));

            return rect;
        }

        public Control_SpriteGrid(object[] item_array, Action<object, Rect> draw_method, Func<object, string, bool> filter_method = null, Func<int, int, int> sorting_method = null) {
            if(item_array == null)
                throw new NullReferenceException("item_array");
            this.selectable = true;
            this.item_list = item_array;
            this.filter_method = filter_method;
            this.sorting_method = sorting_method;
            this.draw_method = draw_method;
            this.clicked_handler += Clicked;
            this.selected_changed += Selected_changed;
            this.hover += hovering;
            // Builds the initial map; with a filter_method it is called with a null pattern.
            apply_filter(null);
        }

        internal bool hovering(Microsoft.Xna.Framework.Point arg, bool pressed) {
            // Claims the hover only while selectable and active; the computed cell is not checked
            // against check_valid.
            if(selectable && active) {
                var ipp = page * items_per_page;
                var qw = (global_window_rect.width - ((items_per_row) * (item_width + item_spacing_h))) / 2;
                var qh = (global_window_rect.height - (items_per_page / items_per_row * (item_height + item_spacing_v))) / 2;

                // Same cell arithmetic as index_from_position.
                var idx = ((arg.X - qw) / (item_width + item_spacing_h))
                    + (((arg.Y - qh) / (item_height + item_spacing_v)) * items_per_row) + ipp;
                var r = item_rect(idx);
                window.hover_rect.set(r);
                return true;
            }
            return false;
        }

        private void Selected_changed(object o, System.EventArgs args) {
            // Only the transition to selected refreshes the cursor.
            if(!((Control)o).selected)
                return;
            refresh_window_cursor();
        }

        public void setup(Array new_list) {
            if(new_list == null)
                throw new NullReferenceException("new_list");
            // The cast accepts only arrays that convert to object[]; an array of value types
            // throws InvalidCastException. index and page are not reset.
            item_list = (object[])new_list;
            apply_filter(null);
            Invalidate(false);
        }

        private void Clicked(object sender, EventClickArgs args) {
            var click_pos = args.click_pos;
            int i = index_from_position(click_pos);
            if(selection_valid(i)) {
                int old = index;
                select_filtered_index(i);
                // Here i equals old, so the inner test reduces to: control not selected and the
                // window reports a double click.
                if(InputManager.direct_mouse_touch_interaction && i == old) {
                    if(!selected && (window.double_click || i != old))
                        return;
                    // Otherwise a second click on the selected cell force-selects the control and
                    // raises double_click.
                    Control.ForceSelect(window.player_index, this);
                    this.double_click?.Invoke();
                }
                args.Consumed = true;
            } else {
                // A click on an invalid cell walks back to the nearest earlier valid one; the walk
                // stops at 0, and 0 is selected even if invalid.
                while(!selection_valid(i) && i > 0)
                    i--;
                if(i >= 0) {
                    select_filtered_index(i);
                    args.Consumed = true;
                }
            }

        }

        public int index_from_position(Point click_pos) {
            var ipp = page * items_per_page;
            // Subtracts only the centering offsets, not the rect's x and y, so click_pos is taken
            // relative to the rect's origin.
            var qw = (global_window_rect.width - ((items_per_row) * (item_width + item_spacing_h))) / 2;
            var qh = (global_window_rect.height - (items_per_page / items_per_row * (item_height + item_spacing_v))) / 2;

            // Example with qw 0 and 40 px pitch: X 85 is column 2 and Y 45 is row 1, giving 2 + 5
            // + the page offset; truncation maps small negative offsets to 0.
            var i = ((click_pos.X - qw) / (item_width + item_spacing_h))
                + (((click_pos.Y - qh) / (item_height + item_spacing_v)) * items_per_row) + ipp;
            return i;
        }

        public void apply_filter(string filter_pattern) {
            List<int> unfiltered_map = new List<int>();
            for(int item_index = 0; item_index < item_list.Length; item_index++) {
                object item = item_list[item_index];
                // Item 0 is always kept, and every item is kept when there is no filter_method.
                if(item_index == 0 || filter_method == null || filter_method(item, filter_pattern))
                    unfiltered_map.Add(item_index);
            }
            filtered_to_unfiltered_map = unfiltered_map.ToArray();
            if(!String.IsNullOrEmpty(filter_pattern))
                Array.Sort(filtered_to_unfiltered_map, sortme);
            Invalidate(false);
        }

        internal void unselect() {
            // Only clears the selection; no event fires and nothing repaints.
            _index = -1;
        }

        int sortme(int x, int y) {
            // Adapts sorting_method to the Comparison<int> form Array.Sort takes; both arguments
            // are item_list indices.
            return sorting_method(x, y);
        }

        IEnumerable<object> items_to_draw() {
            // Runs from the start of the current page to the end of the map, not just one page.
            return filtered_to_unfiltered_map.Skip(page * items_per_page).Select(index => item_list[index]);
        }

        public int items_per_page {
            get {
                // Example: height 100 with 40 px rows gives 2 rows, times 5 per row is 10; at
                // least one row is always counted.
                return items_per_row * Math.Max(1, height / (item_height + item_spacing_v));
            }
        }

        public int items_per_row {
            get {
                // At least 1, even when the width is narrower than one cell.
                return Math.Max(1, width / (item_width + item_spacing_h));
            }
        }

        public int count {
            get {
                return filtered_to_unfiltered_map.Length;
            }
        }

        public event System.Action begin_draw_method;
        public event System.Action end_draw_method;

        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);

            if(items_per_row == 0)
                return;
            var ipp = page * items_per_page;

            begin_draw_method?.Invoke();

            // Centers on draw_rect's size, while item_rect uses the cached window rect.
            var qw = (draw_rect.width - ((items_per_row) * (item_width + item_spacing_h))) / 2;
            var qh = (draw_rect.height - (items_per_page / items_per_row * (item_height + item_spacing_v))) / 2;
            for(int item_index = 0; item_index < items_per_page; item_index++) {
                int index = item_index + ipp;
                // The last page can be partly filled.
                if(filtered_to_unfiltered_map.Length <= index) {
                    break;
                }
                Rect rect = new Rect(0, 0, item_width, item_height);
                rect.x = draw_rect.x + qw + (item_spacing_h / 2) + ((item_width + item_spacing_h) * (item_index % items_per_row));
                rect.y = draw_rect.y + qh + (item_spacing_v / 2) + ((item_height + item_spacing_v) * (item_index / items_per_row));

                if(index == this.index) {
                    if(use_cursor) {
                        // With the cursor on, Draw only seeds an empty selection rect.
                        if(selection_rect == null || selection_rect.is_Empty)
                            selection_rect = rect;
                    } else
                        window.contents.fill_rect(rect, (Microsoft.Xna.Framework.Color)new PELRILOR.Base.Color(Microsoft.Xna.Framework.Color.LightGreen));
                }
                // 36 px cells reach draw_method as 32 px.
                rect.Inflate(-2, -2);
                if(draw_method != null)
                    draw_method(item_list[filtered_to_unfiltered_map[index]], rect);
            }
            end_draw_method?.Invoke();
        }

        protected override Rectangle MovementSelectionRect() {
            Rectangle r = window.cursor_rect;
            // Moves the window cursor rect from contents coordinates into window coordinates.
            r.Offset((int)window.contents_pos.X, (int)window.contents_pos.Y);
            return r;
        }

        public override void process_selection_from(Microsoft.Xna.Framework.Vector2 center, Microsoft.Xna.Framework.Vector2 direction, float delta) {
            int new_selection = calc_next_selection_from(center, direction);

            if(!selection_valid(new_selection)) {
                int first_target = new_selection;
                // On an invalid target, it probes once on each side, offset by delta at right
                // angles to the movement, before falling back to the first target.
                var delta_dir = Vector2.Transform(direction, Matrix.CreateRotationZ((float)Math.PI / 2));
                Vector2 pos = center + (delta_dir * delta);
                new_selection = calc_next_selection_from(pos, direction);

                if(!selection_valid(new_selection)) {
                    pos = center - (delta_dir * delta);
                    new_selection = calc_next_selection_from(pos, direction);
                    if(!selection_valid(new_selection))
                        new_selection = first_target;
                }
            }
            select_filtered_index(new_selection);
            // When the entry cell is still invalid, one wrapping step in the movement direction
            // moves it on.
            if(!selection_valid(new_selection)) {
                if(direction.Y == 0) {
                    if(direction.X > 0)
                        cursor_right(true, false);
                    else
                        cursor_left(true, false);
                } else {
                    if(direction.Y > 0)
                        cursor_down(true, false);
                    else
                        cursor_up(true, false);
                }
            }
            base.process_selection_from(center, direction, delta);
        }

        private int calc_next_selection_from(Vector2 center, Microsoft.Xna.Framework.Vector2 direction) {
            if(items_per_row == 0)
                return 0;
            var qw = (global_window_rect.width - ((items_per_row) * (item_width + item_spacing_h))) / 2;
            var qh = (global_window_rect.height - (items_per_page / items_per_row * (item_height + item_spacing_v))) / 2;
            // Converts center into grid-local coordinates: contents offset, rect origin and
            // centering offset are removed.
            center = center - window.contents_pos - new Vector2(global_window_rect.x + qw, global_window_rect.y + qh);

            var ipp = page * items_per_page;
            int x = 0;
            int y = 0;
            int new_sel = 0;
            // Moving vertically keeps the column under center and enters at row 0 going down or at
            // the last occupied row going up.
            if(direction.X == 0) {
                x = (int)(center.X / (item_width + item_spacing_h));
                x = Mathf.Clamp(x, 0, items_per_row - 1);
                if(direction.Y > 0) {
                    y = 0;
                } else {
                    var nipr = (nitems_this_page - 1) / items_per_row;
                    y = nipr;
                }
            } else
              {
                y = (int)(center.Y / (item_height + item_spacing_v));
                // Moving sideways keeps the row, clamped to occupied rows: 7 items at 5 per row
                // give (7 + 4) / 5 - 1 = 1; it enters at column 0 going right or the last column
                // going left.
                y = Mathf.Clamp(y, 0, ((nitems_this_page + items_per_row - (1)) / items_per_row) - 1);

                if(direction.X > 0) {
                    x = 0;
                } else {
                    x = items_per_row - 1;
                }
            }
            new_sel = ipp + (y * items_per_row) + x;
            return new_sel;
        }

        public override void cursor_down(bool wrap, bool shift_down) {
            var index0 = index;
            var index1 = index;
            do {
                // Row within the page, as nipr is, so the last row stops the cursor on every page.
                var ni = (index1 % items_per_page) / items_per_row;
                int nipr = (nitems_this_page - 1) / items_per_row;
                // On the last occupied row, without wrap it stops; with wrap the base class moves
                // on and the result is read back.
                if(ni == nipr) {
                    if(!wrap)
                        break;
                    base.cursor_down(wrap, shift_down);
                    index1 = index;
                } else {
                    index1 += items_per_row;
                    if(selection_valid(index1))
                        select_filtered_index(index1);
                }
            } while(selected && !selection_valid(index1));
            if(!selection_valid(index))
                select_filtered_index(index0);
        }

        private int nitems_this_page {
            get {
                // Example: 25 items at 10 per page, page 2 holds min(5, 10) = 5.
                return Math.Min(nitems - (page * items_per_page), items_per_page);
            }
        }

        public override void cursor_left(bool wrap, bool shift_down) {
            var index0 = index;
            var index1 = index;
            do {
                var ipp = index1 % items_per_page;
                var iprem = ipp % items_per_row;
                var nipr = ipp / items_per_row;
                // From column 0 it goes to the previous page, same row, last column.
                if(iprem == 0) {
                    if(page > 0) {
                        page -= 1;
                        ipp = nipr * items_per_row + (items_per_row - 1);
                        // Example with 5 per row and 10 per page: index 15 (page 1, row 1) becomes
                        // 0 * 10 + 1 * 5 + 4 = 9.
                        index1 = page * items_per_page + ipp;
                        if(selection_valid(index1))
                            select_filtered_index(index1);
                    } else {
                        if(!wrap)
                            break;
                        base.cursor_left(wrap, shift_down);
                        index1 = index;
                    }
                } else {
                    index1--;
                    if(selection_valid(index1))
                        select_filtered_index(index1);
                }
            } while(selected && !selection_valid(index1));
            if(!selection_valid(index))
                select_filtered_index(index0);
        }

        public override void cursor_right(bool wrap, bool shift_down) {
            var index0 = index;
            var index1 = index;
            do {
                var ipp = index1 % items_per_page;
                var iprem = ipp % items_per_row;
                var nipr = ipp / items_per_row;
                // The very last item hands off to the base class when wrapping and otherwise
                // stops.
                if(index1 == nitems - 1) {
                    if(!wrap)
                        break;
                    base.cursor_right(wrap, shift_down);
                    index1 = index;
                } else if(iprem == items_per_row - 1) {
                    if(page + 1 < npages) {
                        page += 1;
                        ipp = nipr * items_per_row;
                        // Example: index 9 (page 0, row 1, last column) becomes 1 * 10 + 5 = 15 on
                        // the next page.
                        index1 = page * items_per_page + ipp;
                        if(selection_valid(index1))
                            select_filtered_index(index1);
                    } else {
                        if(!wrap)
                            break;
                        base.cursor_right(wrap, shift_down);
                        index1 = index;
                    }
                } else {
                    index1++;
                    if(selection_valid(index1))
                        select_filtered_index(index1);
                }
            } while(selected && !selection_valid(index1));
            if(!selection_valid(index))
                select_filtered_index(index0);
        }

        public override void cursor_up(bool wrap, bool shift_down) {
            var index0 = index;
            var index1 = index;
            do {
                // Unlike cursor_down, this row is counted from the start of the map, so only the
                // first row of page 0 stops; index 12 with 5 per row moves to 7, and selection
                // switches to page 0.
                int ni = index1 / items_per_row;
                if(ni == 0) {
                    if(!wrap)
                        break;
                    base.cursor_up(wrap, shift_down);
                    index1 = index;
                } else {
                    index1 -= items_per_row;
                    if(selection_valid(index1))
                        select_filtered_index(index1);
                }
            } while(selected && !selection_valid(index1));
            if(!selection_valid(index))
                select_filtered_index(index0);
        }
        public bool selection_valid(int index) {
            // With no check_valid, every index counts as valid, including out-of-range ones.
            if(check_valid == null)
                return true;
            return check_valid(index);
        }
        /// <summary>
        /// Optional test on filtered positions, used by clicks and all cursor movement.
        /// </summary>
        internal Predicate<int> check_valid;

        public IEnumerator<object> GetEnumerator() {
            // Yields the visible items across all pages, in filtered and sorted order.
            return filtered_to_unfiltered_map.Select(x => item_list[x]).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return filtered_to_unfiltered_map.Select(x => item_list[x]).GetEnumerator();
        }
    }
}
