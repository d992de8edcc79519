/*
 * Draws one save slot: its name, plus the party characters and play time when a header can be
 * loaded from the slot's path. Slots stack vertically by index at a fixed width centred in the
 * viewport, and the cursor highlights only the name while the slot is marked selected.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;

namespace PELRILOR.Windows
{
    public class Window_SaveFile : Window_Selectable
    {
        public int file_index;
        int name_width;
        GameHeader header;
        string name;
        public Window_SaveFile(int height, int index, string name, string pathname)
        {
            initialize(height, index, name, pathname);
        }
        public Window_SaveFile(int height, int index)
        {
            // Index 0 gives "Save_01", index 11 gives "Save_12"; the same string serves as both
            // label and path.
            string s = string.Format("Save_{0:00}", index + 1);
            initialize(height, index, s, s);
        }
        public void initialize(int height, int index, string name, string pathname)
        {
            this.name = name;
            this.pathname = pathname;

            var width = Window_Selection_Player_MK2.fixed_width;
            // Horizontally centred; y is index times height, so slot 2 with height 100 starts at y
            // 200.
            initialize((viewport_width - width) / 2, index * height, width, height);
            file_index = index;
            refresh();
            // Every slot starts unselected; the cursor stays empty until the selected property is
            // set.
            _selected = false;
        }
        public override void refresh()
        {
            contents.clear();
            change_color(normal_color);
            draw_text(4, 0, 200, line_height, name, 0);
            // The width is recorded so update_cursor can size the highlight to the name.
            name_width = contents.font.text_size(name).width;
            header = DataManagerProxy.load_header(pathname);
            // With no header, only the name is drawn and the slot looks empty.
            if (header == null)
            {
                return;
            }
            Bitmap face_bitmap = DataManagerProxy.load_header_bmp(pathname);
            draw_party_characters(face_bitmap, header, 0, line_height + 12);
            // Play time is drawn in the right half of the contents, 4 pixels in from the right
            // edge.
            draw_text(contents.width / 2, 2, contents.width / 2 - 4, line_height, header.playtime_s, 2);
        }
        internal override void update_cursor()
        {
            if (_selected)
            {
                cursor_rect.set(0, 0, name_width + 8, line_height);
            }
            else
            {
                cursor_rect.empty();
            }
        }
        public bool selected
        {
            set
            {
                _selected = value;
                // The cursor is redrawn right away so the highlight follows the new state.
                update_cursor();
            }
        }
        internal bool _selected;
        public string pathname;
    }
}
