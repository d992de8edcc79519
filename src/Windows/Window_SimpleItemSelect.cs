using PELRILOR.Base;
using System.Linq;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
    public class Window_SimpleItemSelect : Window_Selectable, ISelectable
    {
        private SimpleItem[] _items;
        private bool[] enumerable;

        //the cursor is currently being maintained by update_cursor but the player should still be able to hover over the options
        // used to keep it where it's at
        public bool keep_hover_cursor;

        public int marker_index
        {
            get => _marker_index;
            set
            {
                // Redraw only when the marker actually moves, since refresh redraws every entry.
                if (this._marker_index == value) { return; }
                this._marker_index = value;
                this.refresh();
            }
        }

        public Window_SimpleItemSelect(int player_index, SimpleItem[] items, bool[] enumerable, Window_Help description_window, int width, int height) : this(player_index, items, enumerable, -1, description_window, width, height) { }

        private int _marker_index = -1;

        public Window_SimpleItemSelect(int player_index, SimpleItem[] items, bool[] enumerable, int marker_index, Window_Help description_window, int width, int height) :
            base(0, 0, width, height)
        {
            this.player_index = player_index;
            this._items = items;
            this.enumerable = enumerable;
            this.help_window = description_window;
            this._marker_index = marker_index;
            this.refresh();
        }

        public void setup(SimpleItem[] items, bool[] enumerable, Window_Help description_window) => setup(items, enumerable, -1, description_window);

        public void setup(SimpleItem[] items, bool[] enumerable, int marker_index, Window_Help description_window)
        {
            this._items = items;
            this.enumerable = enumerable;
            this.help_window = description_window;
            this._marker_index = marker_index;
            // New items may be fewer than the old ones, so the cursor goes back to the first entry
            // before it and the list are redrawn.
            this._index = 0;
            this.update_cursor();
            this.refresh();
        }

        public override void select(int iindex)
        {
            base.select(iindex);
            this.update_help();
        }

        public override void activate(bool select = true)
        {
            // Clears any hover highlight left by deactivate before the cursor takes over again.
            this.hover_rect.set(0, 0, 0, 0);
            base.activate(select);
            if (select)
            {
                WindowManager.Select(player_index, this);
                this.update_help();
            }
        }

        public override void deactivate()
        {
            base.deactivate();
            if (this.keep_hover_cursor)
            {
                this.hover_rect.set(this.item_rect(index));
            }
        }

        internal override void update_help()
        {
            const int Padding = 6;
            base.update_help();
            // A negative index means nothing is selected; the base help is still updated, but the
            // panel is not redrawn.
            if (_index < 0)
            {
                return;
            }

            help_window.contents.clear();

            // Items can be swapped by setup while the index is kept, so guard before indexing; the
            // help panel is left blank.
            if(this._items.Length <= _index) { return; } //somehow we're out of bounds here ><

            var title = convert_escape_characters(_items[_index].name);
            // The title is bold; draw_text_ex resets the font when it is done.
            help_window.contents.font.bold = true;
            help_window.draw_text_ex(0, Padding, title, help_window.contents.width, 24);

            var descriptionArray = _items[_index].description.localization_array;
            if (descriptionArray != null && descriptionArray.Length > 0)
            {
                var description = convert_escape_characters(string.Join("\n", descriptionArray));
                var line_list = help_window.TextWrap(description, help_window.contents.width);
                // Description starts below the 24-pixel title row, with padding above the title
                // and again below it.
                int draw_y = 24 + 2 * Padding;
                // Shrinks the shared font 2 points at a time until every wrapped line fits below
                // the title; e.g. 5 lines at 24 need 120 px, so a 100 px area under the title
                // drops the size to 20.
                while (line_list.Count * help_window.contents.font.size > this.help_window.contents.height - draw_y)
                {
                    help_window.contents.font.size -= 2; //this is pretty janky, it works for all our current descriptions
                }
                // draw_text_ex puts the font back to its default size after each line, so the
                // shrunk size is set again for every line.
                int font_size = help_window.contents.font.size;
                foreach (var line in line_list)
                {
                    help_window.contents.font.size = font_size;
                    help_window.draw_text_ex(0, draw_y, line, help_window.contents.width, 24);
                    draw_y += font_size;
                }
            }
            // The loop above changes the font size on the help window's contents, so it must be put
            // back, or later descriptions would start from the shrunken size.
            help_window.contents.font.size = 24; //some font sizes changed, reset back to 24
        }

        public SimpleItem ItemAtIndex(int index) => _items.ElementAtOrDefault(index);

        /// <summary>
        /// With no item array, this still reports one row.
        /// </summary>
        internal override int item_max => this._items?.Length ?? 1;

        internal override void draw_item(int index)
        {
            Rect rect = this.item_rect_for_text(index);
            string str = this._items[index].ToStringEx(ListDisplayMode.IconColoredName);
            // Entries that can't be chosen are drawn in the system colour to grey them out;
            // enumerable must be at least as long as the item list.
            if (!this.enumerable[index])
            {
                this.contents.font.color = text_color((int)VocabColor.System);
            }
            else
            {
                //color inside to string now
                this.contents.font.color = text_color((int)VocabColor.Normal);
            }
            str = convert_escape_characters(str); //probably unnecessary but just in case

            // The marker icon takes the right 24 pixels, so the name is narrowed by the same
            // amount so it does not run under the icon.
            if (marker_index == index)
            {
                draw_icon(1209, rect.right - 24, rect.y);
                draw_text_ex(rect.x, rect.y, str, rect.width - 24, rect.height);
            }
            else
            {
                draw_text_ex(rect.x, rect.y, str, rect.width, rect.height);
            }
        }
    }
}
