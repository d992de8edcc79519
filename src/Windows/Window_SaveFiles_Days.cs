/*
 * Lists saved days and autosaves from the player's main directory, both zip files and subfolders,
 * four at a time in save-slot panels. refresh_savefile_datas rebuilds the entry list from disk
 * whenever the panels are refreshed. The << and >> buttons or the L and R commands move one page,
 * and each panel calls back to delete its save or load it. Loading asks for confirmation first,
 * then passes the day and path to on_file_selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Storage;
using PELRILOR.Input;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using System.IO;
using static PELRILOR.Windows.Control_SaveSlotPanel;

namespace PELRILOR.Windows
{
    public class Window_SaveFiles_Days : Window_DB_Popup
    {
        public Action on_additional_player_window_should_create;

        private Control_SaveSlotPanel[] playerSlotPanels;
        List<SaveFileDataInfo> savefile_datas = new List<SaveFileDataInfo>();

        private Action<int, string> on_file_selected;
        /// <summary>
        /// Fixed size passed to the base popup constructor.
        /// </summary>
        public static int fixed_height => 496;
        public static int fixed_width => 384;

        FileManager fileManager;
        /// <summary>
        /// Number of slot panels, which is also the page size for paging.
        /// </summary>
        int nrows = 4;
        /// <summary>
        /// Index into savefile_datas shown by the first panel. Paging keeps it a multiple of nrows.
        /// </summary>
        int top_row = 0;

        bool show_hidden_files = false;

        public Window_SaveFiles_Days(FileManager fileManager, bool show_hidden_files, Action<int, string> on_file_selected) : base(fixed_width, fixed_height)
        {
            this.show_hidden_files = show_hidden_files;
            suppress_ok_button = true;

            this.fileManager = fileManager;

            this.on_file_selected = on_file_selected;

            setup();
            AddInputHandler(new TriggerOperation(0, next_column, Command.R));
            AddInputHandler(new TriggerOperation(0, previous_column, Command.L));
        }

        public override void dispose()
        {
            base.dispose();
        }

        /// <summary>
        /// Creates the main directory if it is missing, then returns its subfolders in descending
        /// string order.
        /// </summary>
        private List<string> get_directory_names()
        {
            if (!fileManager.DirectoryExists(GameLogic.playerInfo.GetMainDirectory())) { fileManager.CreateDirectory(GameLogic.playerInfo.GetMainDirectory()); }
            var filenames = fileManager.GetSubfolders(GameLogic.playerInfo.GetMainDirectory(), recursive: false);
            return filenames.OrderByDescending(x => x).ToList();
        }

        private List<string> get_file_names()
        {
            if (!fileManager.DirectoryExists(GameLogic.playerInfo.GetMainDirectory())) { fileManager.CreateDirectory(GameLogic.playerInfo.GetMainDirectory()); }

            // Zip
            var filenames = fileManager.GetFiles(GameLogic.playerInfo.GetMainDirectory(),"*.zip", recursive: false);
            return filenames.OrderByDescending(x => x).ToList();
        }

        public override bool on_accept_pressed()
        {
            return base.on_accept_pressed();
        }

        /// <summary>
        /// After the base, cancel acts like a click on the cancel button, if there is one.
        /// </summary>
        public override bool on_cancel_pressed()
        {
            if (base.on_cancel_pressed())
            {
                return true;
            }
            if (cancel_button != null)
            {
                return cancel_button.on_click(Point.Zero);
            }
            return false;
        }

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);

            int y = 0;
            const int h_top_btn = 36;
            const int h_high_opt = 96 + 6;
            add_control(new Control_Button("<<", previous_column), int.MinValue);
            add_control(new Control_Button(">>", next_column), int.MinValue);
            // Spreads the two paging buttons, the last two controls added, across the top strip.
            frame.distribute_horizontal(1, frame.sub_controls.Reverse().Take(2).Reverse(), new Rect(0, y - 6, frame.width, h_top_btn + lx), null);

            // Splits the height left between the paging buttons and the cancel button into equal
            // gaps around nrows panels 102 high. Example: 468 pixels left gives (468 - 408) / 5 =
            // 12 per gap.
            int padding_top = (cancel_button.y - last_added_control.bottom - nrows * h_high_opt) / (nrows + 1);

            refresh_savefile_datas();

            List<Control_SaveSlotPanel> panels = new List<Control_SaveSlotPanel>();

            y = last_added_control.bottom + padding_top;
            for (int i = 0; i < nrows; i++)
            {
                int start_y = y;
                Rect rec = new Rect(lx, y, frame.width - 2 * lx, h_high_opt);
                // ElementAtOrDefault yields null for slots past the end of the list, which gives
                // empty panels.
                var panel = new Control_SaveSlotPanel(GameLogic.playerInfo, savefile_datas.ElementAtOrDefault(i + top_row), rec);
                panel.remove_pressed = on_remove_pressed;
                panel.continue_pressed = on_continue_pressed;
                panels.Add(panel);
                add_control(panel, int.MinValue);

                y = last_added_control.bottom + padding_top;
            }
            playerSlotPanels = panels.ToArray();
        }

        /// <summary>
        /// Rebuilds savefile_datas in the order autosave files, autosave folders, other files,
        /// other folders, each group keeping descending name order. Names are tested against the
        /// strings returned by the file manager.
        /// </summary>
        private void refresh_savefile_datas()
        {
            savefile_datas.Clear();

            var filenames = get_file_names();
            var directorynames = get_directory_names();

            List<string> autosave_directory_names = new List<string>();
            List<string> nonautosave_directory_names = new List<string>();
            List<string> autosave_file_names = new List<string>();
            List<string> nonautosave_file_names= new List<string>();

            foreach (var directory in directorynames)
            {
                if (directory != null && directory.StartsWith("Auto"))
                {
                    autosave_directory_names.Add(directory);
                }
                else
                {
                    nonautosave_directory_names.Add(directory);
                }
            }
            foreach (var filename_zip in filenames)
            {
                if (filename_zip != null && filename_zip.StartsWith("Auto"))
                {
                    autosave_file_names.Add(filename_zip);
                }
                else
                {
                    nonautosave_file_names.Add(filename_zip);
                }
            }
            List<string> autosave_sort = new List<string>(autosave_file_names.Concat(autosave_directory_names).Concat(nonautosave_file_names.Concat(nonautosave_directory_names)));

            while (autosave_sort.Where(x => !x.Contains("bk")).Count() < 4)
            {
                autosave_sort.Add("");
            }

            int winix = 0;
            for (int ix_save = 0; ix_save < autosave_sort.Count; ix_save++)
            {
                // Blank names are skipped and take no panel index.
                if (!string.IsNullOrWhiteSpace(autosave_sort[ix_save]))
                {
                    MyDebug.WriteLine($@"? Processing path {autosave_sort[ix_save]}", MyDebug.LogFlags.General);

                    SaveFileDataInfo saveinfo = new SaveFileDataInfo(ix_save, autosave_sort[ix_save]);
                    saveinfo.name = string.Empty;
                    saveinfo.filename = string.Empty;

                    // Names containing bk are hidden unless show_hidden_files is set. Shown ones
                    // get day -2 and keep their name as the label.
                    if (autosave_sort[ix_save].Contains("bk"))
                    {
                        if (!show_hidden_files) { continue; }
                        saveinfo.day = -2;
                        saveinfo.name = autosave_sort[ix_save];
                        saveinfo.filename = GameLogic.playerInfo.GetDailySaveDirectory(saveinfo.name);
                    }
                    else
                    {
                        saveinfo.day = -1;
                        string[] names;
                        string path_o = autosave_sort[ix_save];
                        string path = path_o;
                        bool found_extension = false;
                        // Parses the day from the part after the first underscore of the name
                        // without extension. Example: Save_12.zip gives day 12, label Day 12, and
                        // the day-12 save path with .zip added. A part reading temp, or one that
                        // is not a number, drops the entry. A name without an underscore is kept
                        // only if it contains auto in any case; it stays at day -1, labelled
                        // Autosave.
                        if (Path.HasExtension(path_o))
                        {
                            path = Path.GetFileNameWithoutExtension(path);
                            found_extension = true;
                        }
                        names = path.Split('_');
                        if (names.Length > 1)
                        {
                            if (names[1].ToLower() == "temp") { continue; }
                            if (int.TryParse(names[1], out saveinfo.day)) { }
                            else { continue; }
                        }
                        else
                        {
                            if (!path.ToLowerInvariant().Contains("auto"))
                            {
                                continue;
                            }
                        }
                        saveinfo.name = makeGameplayName(saveinfo.day);
                        saveinfo.filename = GameLogic.playerInfo.GetDailySaveDirectory(saveinfo.day);
                        var ext = Path.GetExtension(path_o);
                        if (!string.IsNullOrEmpty(ext))
                        {
                            saveinfo.filename += ext;
                        }
                    }

                    // window_index counts only kept entries, unlike the index given to the
                    // constructor, which counts every scanned name.
                    saveinfo.window_index = winix;
                    savefile_datas.Add(saveinfo);
                    winix++;
                }
            }
        }

        /// <summary>
        /// Negative days, which are -1 for autosaves here, map to the Autosave label.
        /// </summary>
        private string makeGameplayName(int day)
        {
            if (day < 0)
            {
                return $@"Autosave";
            }
            return $@"Day {day}";
        }

        /// <summary>
        /// Moves one page forward, wrapping to the first page; num_rows is the page count, rounded
        /// up. Example: 9 entries and nrows 4 give 3 pages and a modulus of 12, so top_row goes 0,
        /// 4, 8, 0.
        /// </summary>
        private bool next_column()
        {
            if (!active) { return false; }
            if (nrows == 0 || savefile_datas.Count == 0) { Sound.play_buzzer(); return false; }
            int num_rows = (savefile_datas.Count + nrows - 1) / nrows;
            if (num_rows == 0) { Sound.play_buzzer(); return false; }
            Sound.play_cursor(player_index);
            top_row = (num_rows * nrows + top_row + nrows) % (num_rows * nrows);
            refresh_info_panels();
            return true;
        }

        /// <summary>
        /// Same as next_column but one page back. Adding the modulus first keeps the value
        /// non-negative, so 0 wraps to 8 in that example.
        /// </summary>
        private bool previous_column()
        {
            if (!active) { return false; }
            if (nrows == 0 || savefile_datas.Count == 0) { Sound.play_buzzer(); return false; }
            int num_rows = (savefile_datas.Count + nrows - 1) / nrows;
            if(num_rows == 0) { Sound.play_buzzer(); return false; }
            Sound.play_cursor(player_index);
            top_row = (num_rows * nrows + top_row - nrows) % (num_rows * nrows);
            refresh_info_panels();
            return true;
        }

        /// <summary>
        /// Re-reads the disk before rebinding the panels, so deleted or new saves show up.
        /// </summary>
        public void refresh_info_panels()
        {
            refresh_savefile_datas();
            for (int i = 0; i < nrows; i++)
            {
                playerSlotPanels[i].setup(GameLogic.playerInfo, savefile_datas.ElementAtOrDefault(i + top_row));
            }
        }

        /// <summary>
        /// Runs inside a storage-access bracket. A path with an extension is deleted as a file,
        /// otherwise as a folder, and only if it exists; the panels are then refreshed.
        /// </summary>
        private void on_remove_pressed(PlayerInfo info, SaveFileDataInfo saveinfo)
        {
            fileManager.BeginStorageAccess(StorageAccessRequest.RemoveDailySave, true);
            Sound.play_ok();

            if (Path.HasExtension(saveinfo.filename))
            {
                if (fileManager.FileExists(saveinfo.filename))
                {
                    fileManager.DeleteFile(saveinfo.filename);
                }
            } else if (fileManager.DirectoryExists(saveinfo.filename))
            {
                fileManager.DeleteDirectory(saveinfo.filename);
            }

            refresh_info_panels();

            fileManager.EndStorageAccess(StorageAccessRequest.RemoveDailySave, true);
        }

        /// <summary>
        /// Checks that the file or folder still exists, and buzzes and stops if not; then asks for
        /// confirmation. The first choice passes the day and path to on_file_selected, and the
        /// second reselects this window, with MessageCancelType.Second passed as the cancel
        /// behaviour.
        /// </summary>
        internal void on_continue_pressed(PlayerInfo info, SaveFileDataInfo saveinfo)
        {
            string path = saveinfo.filename;

            if (Path.HasExtension(path))
            {
                if (!fileManager.FileExists(path))
                {
                    Sound.play_buzzer();
                    return;
                }
            }
            else if (!fileManager.DirectoryExists(path))
            {
                Sound.play_buzzer();
                return;
            }

            MessageManager.create_with_choices(player_index, Vocab.@get("advise_overwrite_load"), new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name },
                new Action[] { () => { on_file_selected(saveinfo.day, saveinfo.filename); }, () => { WindowManager.Select(player_index, this); } }, MessageCancelType.Second, false);
        }
    }
}
