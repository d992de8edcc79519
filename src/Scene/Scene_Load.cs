/*
 * Lists save files for loading in one of two ways. The parameterless constructor uses the base
 * save-file listing. The constructor that takes a packed file path uses saves extracted from that
 * zip archive: it rebuilds a Reports folder under the saves storage, extracts the archive into it,
 * and gathers candidate save folders and nested zip files into save_paths. item_max,
 * first_savefile_index and create_savefile_windows then read that list instead of the base slots.
 * Confirming a window loads either by its path or by slot index, and a successful load rebuilds
 * the current map and switches to the map scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using PELRILOR.Storage;
using System.IO;
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace PELRILOR.Scene
{
    internal class Scene_Load : Scene_File
    {
        public Scene_Load() : base() { }
        /// <summary>
        /// Filled only by the archive constructor; in zip mode item_max is its count and each entry
        /// backs one window.
        /// </summary>
        List<string> save_paths;
        /// <summary>
        /// Stays false with the parameterless constructor, which leaves listing and window creation
        /// to Scene_File.
        /// </summary>
        bool zipmode;
        public Scene_Load(String packed_file_path) : base()
        {
            zipmode = true;
            // Extraer carpetas del zip
            FileManager tmp_fm = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
            // Deleting and recreating Reports first keeps files from an earlier extraction out of
            // this one.
            if (tmp_fm.DirectoryExists("Reports")) 
                tmp_fm.DeleteDirectory("Reports");
            tmp_fm.CreateDirectory("Reports");
            var st_fold = new FileManager_StorageFolder(tmp_fm.getWinPath("Reports"));

            var zm = new ZipManager_SharpZipLib(st_fold);
            // The path is tried on the real file system first, then inside the saves file manager;
            // if neither exists nothing is extracted and the list ends up empty.
            if (System.IO.File.Exists(packed_file_path))
            {
                using (FileStream fs = System.IO.File.OpenRead(packed_file_path))
                {
                    zm.extractFile(fs, null);
                }
            }
            else
            if (tmp_fm.FileExists(packed_file_path))
            {
                using (Stream fs = tmp_fm.OpenStreamRead(packed_file_path))
                {
                    zm.extractFile(fs, null);
                }
            }

            save_paths = new List<string>();
            // Each top-level folder contributes its subfolders except those ending in FOW, its
            // files whose path contains .zip but does not end in .bin, and itself unless its name
            // ends in FOW.
            foreach (string save_dir in st_fold.GetDirs())
            {
                var dirs = Directory.GetDirectories(save_dir);
                foreach (string dir in dirs)
                {
                    if (dir.EndsWith("FOW")) continue;
                    save_paths.Add(dir);
                }
                var files = Directory.GetFiles(save_dir);
                foreach (string file in files)
                {
                    if (file.Contains(".zip") && !file.EndsWith(".bin"))
                        save_paths.Add(file);
                }
                if (save_dir.EndsWith("FOW")) continue;
                save_paths.Add(save_dir);
            }
            // Keeps only entries that are existing files or folders holding player.bin; for
            // example Reports/A/B with a player.bin stays, while A without one is dropped.
            save_paths.RemoveAll(delegate (string x) { return !File.Exists(x) && !File.Exists(Path.Combine(x, "player.bin")); });

        }

        public override void create_savefile_windows()
        {
            if (!zipmode)
            {
                base.create_savefile_windows();
                return;
            }
            base.savefile_windows = new RList<Window_SaveFile>();
            for (int i = 0; i < item_max; i++)
            {
                // The window label is the last path segment, and the full path is passed along for
                // loading.
                var _pathsplit = save_paths[i].Split(System.IO.Path.DirectorySeparatorChar);
                Window_SaveFile window = new Window_SaveFile(savefile_height, i, _pathsplit.Last(),save_paths[i]);
                this.savefile_windows.Add(window);
               
            }

            this.savefile_windows.each(delegate(Window_SaveFile window) { window.viewport = savefile_viewport; });
        }

        internal override int item_max
        {
            get
            {
                // In zip mode the count comes from the extracted list, so an archive with no
                // usable save gives zero windows.
                if (zipmode)
                    return save_paths.Count;
                else
                    return base.item_max;
            }
        }

        internal override string help_window_text
        {
            get
            {
                return Vocab.get("LoadMessage");
            }
        }

        internal override int first_savefile_index
        {
            get
            {
                // Zip mode has no latest save index, so the selection starts at the first
                // extracted entry.
                if (!zipmode)
                    return DataManager.latest_savefile_index;
                else
                    return 0;
            }
        }

        internal override void on_savefile_ok()
        {
            
            // Base handling runs before the load attempt.
            base.on_savefile_ok();
            // A window with a path loads from that path and passes zipmode; otherwise the cursor
            // index is used as the slot number and is also stored as the last save index.
            if (savefile_windows[index].pathname != null)
            {
                string path_to_save = savefile_windows[index].pathname;
                //if file load fails
                if (!DataManager.load_game_slot(path_to_save, zipmode))
                {
                    Sound.play_buzzer();
                }
                else//it is good
                {
                    on_load_success();

                    if (!zipmode)
                    {
                        // Local saves reset input routing to a single player mapped to input 0 and
                        // recompute the free gamepad index; zip mode keeps the current routing.
                        InputManager.player_to_input_index = new int[] { 0 };
                        InputManager.on_player_to_input_index_changed();
                        MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString<int>(), MyDebug.LogFlags.General);
                        InputManager.free_gamepad_index = InputManager.GetDefaultFreeInputIndex();
                    }
                    
                }
            }
            else
            {


                DataManager.last_savefile_index = this.index;

                if (!DataManager.load_game_slot(this.index))
                {
                    Sound.play_buzzer();
                }
                else
                {
                    on_load_success();

                    if (!zipmode)
                    {
                        InputManager.player_to_input_index = new int[] { 0 };
                        InputManager.on_player_to_input_index_changed();
                        MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString<int>(), MyDebug.LogFlags.General);
                        InputManager.free_gamepad_index = InputManager.GetDefaultFreeInputIndex();
                    }
                }
            }
        }

        internal void on_load_success()
        {
            Sound.play_load();
            // The map is rebuilt from the loaded island for the saved map_id before
            // on_after_load_map and the scene change.
            GameLogic.map.map = GameLogic.island.setup_map(GameLogic.map.map_id);
            GameLogic.on_after_load_map();

            Font.default_name = DataBase.system.get_default_game_font_name();
            SceneManager.SetGamePlayResolution();
            SceneManager.change_scene(new Scene_Map());

            // Screen state is restored after the scene change has been requested.
            GameLogic.screen.on_after_load();
        }
    }
}
