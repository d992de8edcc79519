/*
 * A scrollable list box control that draws one string per row and tracks a selected index, which
 * can extend over a shift-selected run of rows. Assigning the list, height or index recalculates
 * the item counts and the top row, so the selected row stays in view. Clicks, the cursor keys and
 * the paging keys all go through select, and from there the index setter, which clamps the index
 * and raises selectionChanged only when the selected string changes. Drawing can split each row at
 * a separator character into two aligned columns. Ctrl+R writes the whole list to a text file.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Point = Microsoft.Xna.Framework.Point;

namespace PELRILOR.Windows
{
    class Control_ListBox : Control_Scroll
    {
        public event Action<int, string> selectionChanged;

        public event Action<int, string> doubleClick;

        public string list_unique_key;

        private List<string> _list;
        /// <summary>
        /// Writes top_row directly without clamping it and forces a repaint.
        /// </summary>
        public int toprow { get { return top_row; } set { top_row = value;Invalidate();} }
        public List<string> list
        {
            get
            {
                return _list;
            }
            set
            {
                _list = value;
                on_list_changed();
            }

        }

        /// <summary>
        /// Needs a non-null list. When the separator is a space and the last item looks like "12:
        /// Potion", the first column is given a fixed 32 px width; otherwise the width is 0, which
        /// turns the split off.
        /// </summary>
        internal void on_list_changed()
        {
            item_max = _list.Count;
            row_max = item_max;
            var line = _list.LastOrDefault();
            if (character_for_split == ' ')
            {
                if (!string.IsNullOrEmpty(line) && reg.IsMatch(line))
                {
                    split_first_space_f = 32f;
                    return;
                }
                split_first_space_f = 0f;
            }
        }

        /// <summary>
        /// Matches text starting with digits, a colon and a space.
        /// </summary>
        private static readonly Regex reg = new Regex(@"^\d+\: ");

        /// <summary>
        /// Read by split_text_draw: 0 draws no split, above 1 gives a width in pixels, 0 to 1 a
        /// fraction of the width minus 6, -1 to 0 one plus that fraction, and below -1 pixels taken
        /// off the right edge.
        /// </summary>
        public float split_first_space_f = 0;

        public bool allow_text_formatting;

        public ListDisplayMode mode = ListDisplayMode.Number_IconColorName;

        public char character_for_split = ' ';


        /// <summary>
        /// -1 until a selection is made.
        /// </summary>
        private int _index = -1;

        public int first_split_align = 2;

        public int second_split_align;

        /// <summary>
        /// Indices of rows drawn in the disabled colour. Only drawing checks them, so selection
        /// does not.
        /// </summary>
        internal int[] disabled_options;

        public bool allow_multiselection = false;

        /// <summary>
        /// Number of consecutive rows, starting at index, that are highlighted as selected.
        /// </summary>
        public int multiselection_length = 1;

        private DateTime last_click = DateTime.MinValue;

        /// <summary>
        /// Set by initializeIndex and reported again by the cancel handler.
        /// </summary>
        private int _original_index;

        /// <summary>
        /// Compared by string value, so moving between two equal strings raises no
        /// selectionChanged.
        /// </summary>
        private string lastSelectedItem = null;
        internal bool show_selection = true;
        public bool wrap_enabled;

        public Control_ListBox()
        {
            lx = 0;
            clicked_handler += on_listClick;
            selectable = true;
        }

        public Control_ListBox(List<string> starting_list, int start_index = 0, Action<int, string> text_pos_callback = null)
        {
            lx = 0;
            clicked_handler += on_listClick;
            // The list is assigned first so that the start index is clamped against its count. The
            // callback is attached afterwards, so it does not receive this initial selection.
            list = starting_list;
            selectedIndex = start_index;
            selectionChanged += text_pos_callback;
        }

        public override int height
        {
            get
            {
                return base.height;
            }

            // page_row_max is derived from height, so a new height can change which top row keeps
            // the selection visible.
            set
            {
                base.height = value;
                refresh_top_row();
            }
        }

        private bool default_ok_handler(Point arg)
        {
            selectionChanged?.Invoke(index, selectedItem);
            return true;
        }

        /// <summary>
        /// Reports the index saved by initializeIndex, which must still be inside the list.
        /// </summary>
        private bool default_cancel_handler(Point arg)
        {
            selectionChanged?.Invoke(_original_index, list[_original_index]);
            return true;
        }


        /// <summary>
        /// Clamps to the range [min_row, Count-1], scrolls the value into view, and raises
        /// selectionChanged only when the selected string differs. With 5 items and min_row 0,
        /// setting 9 gives 4. Max is applied last, so an empty list yields min_row.
        /// </summary>
        private int index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                _index = Math.Max(Math.Min(_index, list.Count - 1), min_row);
                refresh_top_row();
                if (lastSelectedItem != selectedItem)
                {
                    selectionChanged?.Invoke(_index, selectedItem);
                    lastSelectedItem = selectedItem;
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Scrolls by the least amount needed to show _index. With page_row_max 5, top_row 0 and
        /// _index 7, top_row becomes 7-4 = 3, showing rows 3 to 7. When all items fit on one page
        /// it resets to 0, and it is never allowed below min_row.
        /// </summary>
        private void refresh_top_row()
        {
            var old_toprow = top_row;
            item_max = _list?.Count ?? 0;
            row_max = item_max;
            if (list != null)
            {
                if (_index < top_row)
                {
                    top_row = _index;
                }
                if (_index > (top_row + page_row_max - 1))
                {
                    top_row = _index - (page_row_max - 1);
                }
                if ((item_max < page_row_max) && top_row > 0)
                {
                    top_row = 0;
                }
            }
            top_row = Math.Max(top_row, min_row);
            if (top_row != old_toprow)
                Invalidate();
        }

        /// <summary>
        /// Clearing the cached item makes the self-assignment raise selectionChanged again even
        /// though the index is unchanged.
        /// </summary>
        public void refresh_selection()
        {
            this.lastSelectedItem = null;
            index = index;
        }

        /// <summary>
        /// With shift held in multiselection mode, the range spans the old and new indices and
        /// starts at the lower one. For example, index 3 with shift toward 6 gives index 3 and
        /// length 4, and index 3 with shift toward 1 gives index 1 and length 3.
        /// </summary>
        public void select(int new_index)
        {
            if (!this.allow_multiselection || this.index < 0)
            {
                index = new_index;
                this.multiselection_length = 1;
                return;
            }
            new_index = Math.Max(Math.Min(new_index, this.item_max - 1), 0);
            if (InputManager.keyPress(Keys.LeftShift))
            {
                int last_index = Math.Max(new_index, this.index);
                this.index = Math.Min(new_index, this.index);
                this.multiselection_length = last_index + 1 - this.index;
            }
            else
            {
                this.index = new_index;
                this.multiselection_length = 1;
            }
            Invalidate();

        }

        /// <summary>
        /// Returns null when the index is past the end. The setter uses IndexOf, so a missing value
        /// becomes -1, which the index setter then clamps to min_row.
        /// </summary>
        internal string selectedItem
        {
            get
            {
                if (this.index >= this.list.Count)
                    return null;
                return this.list[this.index];
            }
            set
            {
                this.index = this.list.IndexOf(value);
            }
        }

        internal void refresh_scrollbar()
        {
            item_max = _list.Count;
            row_max = item_max;
        }

        public override int page_row_max
        {
            get
            {
                // For example, height 120, line_height 24 and lx 0 give 5 rows.
                return height/ (line_height + lx);
            }
        }

        protected override void on_selection_changed()
        {
            base.on_selection_changed();
            // Restores the highlight that was hidden when show_selection was cleared, once the
            // control becomes selected.
            if (this.selected && !this.show_selection)
            {
                this.show_selection = true;
                this.Invalidate();
            }
        }
        /// <summary>
        /// Pair of [index, top_row] used to save and restore the scroll position. top_row is
        /// restored first because the index setter only moves it if the index would be off screen.
        /// </summary>
        internal int[] view_state
        {
            get
            {
                return new int[] { _index, top_row };
            }
            set
            {
                top_row = value[1];
                index = value[0];
            }
        }

        /// <summary>
        /// The row is computed from the click's Y position. For example, Y 50 with a 24 px row
        /// height, lx 0 and top_row 3 gives row 3 + 2 = 5. A second click on the row that is
        /// already selected, within DoubleClickTime, raises doubleClick.
        /// </summary>
        private void on_listClick(object sender, EventClickArgs arg)
        {
            var click_pos = arg.click_pos;
            arg.Consumed = true;
            if (scrollbar_hit(click_pos))
            {
                if (!ApplicationSettings.is_editor)
                {
                    Sound.play_cursor(window.player_index);
                }
                return;
            }
            // Clicks at X or Y of zero or less are ignored, apart from being consumed.
            if (click_pos.X > 0 && click_pos.Y > 0)
            {
                int clickedindex = top_row + Math.Min(click_pos.Y / (line_height + lx), page_row_max);
                if (index == clickedindex)
                {
                    if (DateTime.Now < last_click + InputSettings.DoubleClickTime)
                    {
                        doubleClick?.Invoke(_index, selectedItem);
                        if (!ApplicationSettings.is_editor)
                        {
                            Sound.play_ok();
                        }
                    }
                    else if (!ApplicationSettings.is_editor)
                    {
                        Sound.play_cursor(window.player_index);
                    }
                }
                else
                {
                    select(clickedindex);
                    if (!ApplicationSettings.is_editor)
                    {
                        Sound.play_cursor(window.player_index);
                    }
                }
                // Updated on every row click, so a double click is timed from the previous click
                // in the list.
                last_click = DateTime.Now;
                this.Invalidate();
            }

        }

        public override void update()
        {
            base.update();
            // Ctrl+R exports only while this control is both selected and active.
            if (selected && active && InputManager.keyHold(Keys.LeftControl) &&
             InputManager.keyboardTrigger(0, Keys.R))
            {
                this.ExportAsText();
            }
        }

        /// <summary>
        /// Writes one item per line to the working directory, naming the file by list_unique_key
        /// when it is set and by ToString() otherwise. File.CreateText replaces any existing file
        /// of that name.
        /// </summary>
        private void ExportAsText()
        {
            StringBuilder builder = new StringBuilder();
            foreach (var item in this.list)
            {
                builder.AppendLine(item);
            }
            var filename = this.ToString() + ".txt";
            if (this.list_unique_key != null)
            {
                filename = this.list_unique_key + ".txt";
            }
            using (StreamWriter writer = File.CreateText(filename))
            {
                writer.Write(builder.ToString());
            }
            this.window.show_feedback("List exported to file :" + filename, 1.5f, default(Point));
        }

        public override void Invalidate(bool from_child = false)
        {
            base.Invalidate(from_child);
        }

        internal override void Draw(Rect draw_rect)
        {
            if (!visible)
                return;
            window.change_color(window.normal_color);
            if (scrollbar_visible)
            {
                // Narrows the text area so that rows do not run under the scrollbar.
                draw_rect.width -= scrollbar_width;
            }
            selection_rect?.empty();
            // Highlights every selected row that is on the current page. selection_rect ends up
            // holding the last visible highlighted row.
            for (int i = index; i < index + multiselection_length; i++)
            {
                if ((i - top_row) >= 0 && (i - top_row) < page_row_max)
                {
                    selection_rect = new Rect(draw_rect.x, draw_rect.y + (lx/2) + (line_height + lx) * (i - top_row), draw_rect.width, line_height + (lx / 2));
                    if (show_selection)
                        window.contents.fill_rect(selection_rect, standard_select_color);
                }
            }
            int y = draw_rect.y + lx / 2;
            // Counts absolute list indices, so disabled_options is matched against the position in
            // the list rather than the row on screen.
            int counter = top_row;
            if (list == null)
                return;
            foreach (var item in list.Skip(top_row).Take(page_row_max))
            {
                if (disabled_options == null || !disabled_options.Contains(counter))
                {
                    split_text_draw(item, draw_rect, y);
                }
                else
                {
                    // Disabled rows use the second colour flag, which is set back right after the
                    // row is drawn.
                    window.change_color(window.normal_color, false);
                    split_text_draw(item, draw_rect, y);
                    window.change_color(window.normal_color, true);
                }
                counter++;
                y += (line_height + lx);
            }
            base.Draw(draw_rect);
        }

        /// <summary>
        /// lx is the extra pixel gap between rows. Row height, page size and click mapping all
        /// include it.
        /// </summary>
        internal void set_spacing(int lx)
        {
            this.lx = lx;
            this.Invalidate();
        }

        /// <summary>
        /// Splits at the first separator character into two columns. With width 206 and a factor of
        /// 0.25, the first column is 50 px and the second starts at x+56 and is 146 px wide. With a
        /// factor of -40, the first column is 160 px wide.
        /// </summary>
        private void split_text_draw(string text, Rect draw_rect, int y)
        {
            if (split_first_space_f != 0)
            {
                int x_space = 0;
                if (split_first_space_f < 0)
                {
                    if (split_first_space_f < -1)
                    {
                        x_space = draw_rect.width - 6 + (int)split_first_space_f;
                    }
                    else
                    {

                        x_space = (int)((1 + split_first_space_f) * (draw_rect.width - 6));
                    }
                }
                else if (split_first_space_f > 1)
                {
                    x_space = (int)split_first_space_f;
                }
                else
                {
                    x_space = (int)(split_first_space_f * (draw_rect.width - 6));
                }
                int space_index = text.IndexOf(this.character_for_split);
                // A separator that is missing or comes first (index below 1) falls back to a
                // single column indented by 6 px.
                if (space_index >= 1)
                {
                    if (allow_text_formatting)
                    {
                        window.draw_text_ex(draw_rect.x, y, text.Remove(space_index), x_space, line_height, this.first_split_align);
                        window.draw_text_ex(draw_rect.x + 6 + x_space, y, text.Substring(space_index + 1), draw_rect.width - 6 - x_space - 4, line_height, this.second_split_align);
                    }
                    else
                    {
                        window.draw_text(draw_rect.x, y, x_space, line_height, text.Remove(space_index), this.first_split_align);
                        window.draw_text(draw_rect.x + 6 + x_space, y, draw_rect.width - 6 - x_space - 4, line_height, text.Substring(space_index + 1), this.second_split_align);
                    }
                    return;
                }
            }
            if (allow_text_formatting)
            {
                window.draw_text_ex(draw_rect.x + 6, y, text, draw_rect.width - 10, line_height, 0);
            }
            else
            {
                window.draw_text(draw_rect.x + 6, y, draw_rect.width - 10, line_height, text, 0);
            }
        }

        /// <summary>
        /// A name that is not in the list gives -1, which is then clamped like any other
        /// out-of-range index.
        /// </summary>
        internal void select(string preSelectedFile)
        {
            int newIndex = list.IndexOf(preSelectedFile);
            this.select(newIndex);
        }

        internal int selectedIndex
        {
            get
            {
                return this.index;
            }
            set
            {
                select(value);
            }
        }

        /// <summary>
        /// Rows before min_row cannot be selected, so raising it also moves the selection down to
        /// at least that row.
        /// </summary>
        internal override int min_row
        {
            get
            {
                return base.min_row;
            }
            set
            {
                base.min_row = value;
                index = Math.Max(selectedIndex, base.min_row);
                Invalidate();
            }
        }

        /// <summary>
        /// Sets both fields without clamping, scrolling or raising events, and records the index
        /// that cancel returns to.
        /// </summary>
        internal void initializeIndex(int id)
        {
            this._original_index = id;
            this._index = id;
        }

        public override void cursor_down(bool wrap, bool shift_down)
        {
            // Wrapping uses modulo. For example, with 5 items, col_max 1 and index 4, the next
            // index is (4+1)%5 = 0.
            if (item_max > 0 && (index < item_max - col_max || (wrap && wrap_enabled && col_max == 1)))
            {
                select((index + col_max) % item_max);
                Sound.play_cursor(window.player_index);
            }
            else
            {
                base.cursor_down(wrap, shift_down);
            }
        }

        public override void cursor_up(bool wrap, bool shift_down)
        {
            if (item_max > 0 && (index >= min_row + col_max || (wrap && wrap_enabled && col_max == 1)))
            {
                // Wraps within [min_row, item_max). For example, with min_row 0, 5 items and index
                // 0, the result is (0-0-1+5)%5 = 4.
                select((index - min_row - col_max + item_max) % item_max + min_row);
                Sound.play_cursor(window.player_index);
            }
            else
            {
                base.cursor_up(wrap, shift_down);
            }
        }

        public override void cursor_right(bool wrap, bool shift_down)
        {
            base.cursor_right(wrap, shift_down);
        }

        public override void cursor_left(bool wrap, bool shift_down)
        {
            base.cursor_left(wrap, shift_down);
        }

        public override bool cursor_pagedown(bool shift_down)
        {
            if (top_row + page_row_max < row_max)
            {

                // Scrolls a whole page and moves the selection by page_item_max, limited to the
                // last item.
                top_row += page_row_max;
                select(Math.Min(index + page_item_max, this.item_max - 1));
                Sound.play_cursor(window.player_index);
            }
            else
            {
                // On the last page this selects the last item.
                select(this.item_max - 1);
            }
            return true;
        }

        public override bool cursor_pageup(bool shift_down)
        {
            if ((top_row) > min_row)
            {

                // top_row may go below min_row here, but the select call clamps it back through
                // refresh_top_row.
                top_row -= page_row_max;
                select(Math.Max(index - page_item_max, min_row));
                Sound.play_cursor(window.player_index);
            }
            else
            {
                select(min_row);
            }
            return true;
        }

        public override void cursor_home(bool shift_down)
        {
            if (top_row > min_row)
            {
                top_row = min_row;

                select(min_row);
            }
            else
            {
                select(min_row);
            }
        }

        public override void cursor_end(bool shift_down)
        {
            if (top_row + page_row_max < row_max)
            {
                // Places the last item at the bottom of a full page before selecting it.
                top_row = row_max - page_row_max;
                select(this.item_max - 1);
            }
            else
            {
                select(this.item_max - 1);
            }
        }
    }
}
