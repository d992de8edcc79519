using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Panel of one save of the current player in Window_SaveFiles_Days: the save's name, a
    /// Continue button that loads it and a remove button that deletes it after a confirmation. A
    /// null save info means an empty slot, whose buttons are off.
    /// </summary>
    class Control_SaveSlotPanel : Control_Panel
    {
        /// <summary>
        /// One save (archive or folder) found in the player's main directory.
        /// </summary>
        public class SaveFileDataInfo
        {
            /// <summary>
            /// Position in the combined list of names the save window read.
            /// </summary>
            public int index;
            /// <summary>
            /// The file or folder name as read from the directory.
            /// </summary>
            public string path;
            /// <summary>
            /// Day of the save: -1 for an autosave, -2 for a hidden ("bk") save.
            /// </summary>
            public int day;
            /// <summary>
            /// Name shown on the panel.
            /// </summary>
            public string name;
            /// <summary>
            /// Full path of the save; an archive keeps its extension, a folder has none.
            /// </summary>
            public string filename;
            /// <summary>
            /// Position among the saves the window lists.
            /// </summary>
            public int window_index;

            public SaveFileDataInfo(int index, string path)
            {
                this.index = index;
                this.path = path;
            }
        }

        public Control_Button continue_button;
        public Control_Button remove_button;

        public PlayerInfo info;
        public SaveFileDataInfo saveinfo;
        GameHeader header;

        internal Action<PlayerInfo, SaveFileDataInfo> continue_pressed;
        internal Action<PlayerInfo, SaveFileDataInfo> remove_pressed;

        Window_Pop_RemoveConfirm removeConfirm;

        Control_Label newlabel;
        public Control_SaveSlotPanel(PlayerInfo info, SaveFileDataInfo saveinfo, Rect size) : base(null, size)
        {
            this.info = info;
            this.saveinfo = saveinfo;
            clear();

            newlabel = new Control_Label(label_for(saveinfo));
            // As in Control_PlayerSlotPanel, the label takes three quarters of the usable width and
            // the playtime is drawn in the right half.
            newlabel.width = width_with_spacing / 4 * 3;
            newlabel.height = line_height;
            newlabel.allow_formatting = true;
            add_child(newlabel);
            add_child(continue_button = new Control_Button(DataBase.system.terms.commands["title_player_continue"].name.localization, on_continue_pressed));
            add_child(remove_button = new Control_Button(DataBase.system.terms.commands["panel_remove"].name.localization, on_remove_button_pressed));

            int wide = 32;
            remove_button.width = wide * 3;
            continue_button.width = wide * 4;
            if (InputManager.touch_friendly_ui)
            {
                remove_button.height = 44;
                continue_button.height = 44;
            }
            // Both buttons sit in the bottom-right corner, inset by lx, Continue left of Remove.
            remove_button.x = width - remove_button.width - lx;
            remove_button.y = height - remove_button.height - lx;
            continue_button.x = remove_button.x - continue_button.width - lx;
            continue_button.y = remove_button.y;

            // Continue's cursor covers the whole slot row but the remove button.
            continue_button.cursor_destination_rect = new Rect(size.x, size.y + continue_button.y, size.width - remove_button.width, continue_button.height);
            remove_button.cursor_destination_rect = new Rect(remove_button.x, size.y + remove_button.y, remove_button.width, remove_button.height);

            refresh_buttons();
        }

        static string label_for(SaveFileDataInfo saveinfo)
        {
            return saveinfo?.name ?? (string)DataBase.system.terms.commands["scene_load_empty_slot"].name;
        }

        /// <summary>
        /// Clearing the callbacks drops references to the owning window before the base dispose.
        /// </summary>
        public override void dispose()
        {
            continue_pressed = null;
            remove_pressed = null;
            base.dispose();
        }

        /// <summary>
        /// Reuses the panel for another save (the window's pages). The header is cleared so Draw
        /// reads the new save's.
        /// </summary>
        public void setup(PlayerInfo info, SaveFileDataInfo saveinfo)
        {
            this.info = info;
            this.saveinfo = saveinfo;
            header = null;
            newlabel.text = label_for(saveinfo);
            refresh_buttons();
            Invalidate();
        }

        void refresh_buttons()
        {
            continue_button.active = saveinfo != null;
            remove_button.active = saveinfo != null;
        }

        private bool on_continue_pressed(Point arg)
        {
            if (saveinfo == null)
                return false;
            continue_pressed?.Invoke(info, saveinfo);
            return true;
        }

        /// <summary>
        /// Removal needs a confirmation first; cancel only closes it.
        /// </summary>
        private bool on_remove_button_pressed(Point arg)
        {
            if (saveinfo == null)
                return false;
            Sound.play_ok();
            removeConfirm = new Window_Pop_RemoveConfirm(Vocab.get("delete_confirm"), 350, 150);
            removeConfirm.ok_clicked += remove_save;
            removeConfirm.cancel_clicked += dismiss_popup;
            window.show_popup(removeConfirm);
            return true;
        }

        void dismiss_popup()
        {
            window.dismiss_popups_rpg(removeConfirm);
            removeConfirm = null;
        }

        void remove_save()
        {
            // The popup is closed before the callback, which refreshes every panel of the window.
            dismiss_popup();
            remove_pressed?.Invoke(info, saveinfo);
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            // contents is shared with the other panels, so the area is cleared first.
            window.contents.clear_rect(parent_rect_globals);

            base.Draw(parent_rect_globals);

            if (saveinfo == null || string.IsNullOrEmpty(saveinfo.filename))
                return;

            if (header == null)
                header = DataManagerProxy.load_header(saveinfo.filename);
            if (header == null)
                return;
            try
            {
                var bitmap = DataManagerProxy.load_header_bmp(saveinfo.filename);
                window.draw_party_characters(bitmap, header, parent_rect_globals.x, parent_rect_globals.y + newlabel.bottom + 12);
                bitmap?.dispose();
                window.draw_text(parent_rect_globals.x + parent_rect_globals.width / 2, parent_rect_globals.y + 2, parent_rect_globals.width / 2 - 4, line_height, header.playtime_s, 2);
            }
            catch (Exception e)
            {
                MyDebug.WriteLine(e);
                MyDebug.WriteLine(e.StackTrace, MyDebug.LogFlags.General);
            }
        }
    }
}
