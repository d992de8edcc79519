/*
 * Saves and loads the whole game state held in the static GameLogic fields. init loads the
 * database, builds fresh player and world objects and reads the options. A save serializes the
 * player, world, header, character preview and fog-of-war data into byte arrays on the calling
 * thread; write_game_to_file then zips them into a temporary file, rotates backups, renames the
 * file into place and queues a cloud entry in files_to_send. A load reads a zip or a plain
 * directory back into GameLogic, then refresh_player_count, configure_map_after_loading and
 * perform_final_operations run in that order, the last applying moves and interpreters that
 * IncreasePlayerCount queued in shared static lists. Disk work such as option, achievement and
 * game saves is bracketed by fileManager.BeginStorageAccess and EndStorageAccess, and
 * update_saved_games rebuilds DataBase.playerInfos from the player directories on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Input;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using PELRILOR.Game;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Storage;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework.Input;
using Color = Microsoft.Xna.Framework.Color;
using Performance = PELRILOR.Base.Performance;


namespace PELRILOR.Scene
{
    public static class DataManager
    {
        #region DataManager public methods


        #region Init and Destroy methods




        /// <summary>
        /// Set while an init enumeration is running, so a second caller of init waits by yielding
        /// instead of repeating the database load; destroy resets it together with initialized.
        /// </summary>
        private static bool initializing = false;

        /// <summary>
        /// Saves-context file manager obtained in init; it is null before init and after destroy,
        /// so every method here that touches storage needs init to have been enumerated first.
        /// </summary>
        public static FileManager fileManager = null;

        #region Content variables & init

        internal static int last_savefile_index = 0;

        public static bool initialized = false;

        /// <summary>
        /// Number of rotated backups kept for the normal save (day == -1) and for the daily copy
        /// made after a day save; saves for any other day keep a single backup.
        /// </summary>
        public static int backups_to_keep = 5;

        /// <summary>
        /// Filled by IncreasePlayerCount with each newly created player and a {x, y, z, direction}
        /// array; perform_final_operations moves those characters, then clears the list and sets it
        /// back to null.
        /// </summary>
        static List<Tuple<Game_Character, float[]>> character_to_move_after_loading = null;

        /// <summary>
        /// Interpreter slots created for new players by IncreasePlayerCount;
        /// perform_final_operations puts a fresh Game_Interpreter in each listed slot and then sets
        /// the list to null.
        /// </summary>
        static List<int> interprers_to_add_after_loading = null;

        /// <summary>
        /// Raised by ReducePlayerCount so that perform_final_operations re-synchronizes player 0's
        /// followers with player 0's position and direction once, then lowers it.
        /// </summary>
        static bool sincronize_players_after_loading = false;

        /// <summary>
        /// Set to true each time a cloud operation is queued; hasFilesToSend reports pending work
        /// while this is set, even when files_to_send is empty.
        /// </summary>
        public static bool cloud_operations_running;

        /// <summary>
        /// Re-entrancy guard for write_game_to_file, which can run on a background task; it is set
        /// before the storage access begins and cleared in that method's finally block.
        /// </summary>
        public static bool saving_to_disk = false;

        #endregion

        /// <summary>
        /// Nothing runs until the caller enumerates the sequence; steps run in order with a
        /// progress label yielded between them, and initialized only becomes true after the last
        /// step, so a caller that stops enumerating early leaves initializing set and init
        /// incomplete.
        /// </summary>
        public static IEnumerable<string> init()
        {
            // A second enumeration started during a first one yields "already initializing" on
            // every step until the first finishes, then reaches the initialized check below and
            // ends without doing the work again.
            if (initializing)
                while (initializing)
                    yield return "already initializing";

            // Once a full run has completed, later calls end immediately; destroy must be called
            // to make init load everything again.
            if (initialized)
                yield break;

            initializing = true;

            // Every later step, including reading Options.bin below, goes through this file
            // manager.
            fileManager = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);

            // Exposes these members to other code through DataManagerProxy delegates; the
            // save-file check is wrapped in a lambda so the property is re-read on each call
            // instead of being evaluated once here.
            DataManagerProxy.save_file_exists_proxy = () => save_file_exists;
            DataManagerProxy.load_header_proxy = load_header;
            DataManagerProxy.load_header_bmp_proxy = load_characters_preview;
            DataManagerProxy.create_island_preview = create_island_preview;
            DataManagerProxy.commit_data = add_cloud_file;
            DataManagerProxy.hasFilesToSend = hasFilesToSend;
            DataManagerProxy.logger = new DebugLogReceiver();

            yield return "pre-load";

            last_savefile_index = 0;



            // The tick and the tock below use the same label, so the console timing covers the
            // whole database enumeration.
            Performance.TC.tick("Database Load");
            // Forwards each progress label of the database load, so the database is fully loaded
            // before the player and world objects are built.
            foreach (var s in DataBase.load_database_proc())
                yield return s;

            Performance.TC.tock_console("Database Load");


            // Builds one message, party, player and troop per InputManager.PlayerCount;
            // create_player_objects only hooks the options event if options already exist, which
            // is why the options block below attaches its own handler.
            create_player_objects(for_edit: false);
            yield return "create_player_objects";

            create_world_objects();
            yield return "create_world_objects";



            {
                // Options are read inside a LoadSettings access block; a missing or unreadable
                // Options.bin is replaced by default Game_Options, so GameLogic.options is never
                // left null after init.
                fileManager.BeginStorageAccess(StorageAccessRequest.LoadSettings, false);
                if (!(fileManager.tryReadFromFile<Game_Options>("Options.bin", out GameLogic.options)))
                {
                    GameLogic.options = new Game_Options();
                }
                fileManager.EndStorageAccess(StorageAccessRequest.LoadSettings, false);

                // Subscribed with += here, while create_player_objects and
                // load_player_without_rescue assign the handler with =, replacing any handler list
                // built up in between.
                GameLogic.options.on_ui_color_change += SceneManager.on_var_12_change_refresh_ui;
                GameLogic.options.apply();
                yield return "GameLogic.options.apply";

                // The dictionary for the stored language is loaded before LocString.lang is
                // switched to that language id.
                DataBase.load_dictionary(GameLogic.options.active_language_id, false);
                yield return "load_dictionary";

                LocString.lang = GameLogic.options.active_language_id;

                // Control layout changes made during play are written back to Options.bin through
                // save_options.
                InputManager.ControlPositionChangedFromGame = save_options;
            }

            // Both flags are set only here, after every step has run, so a concurrent waiter in
            // the loop above exits and then stops at the initialized check.
            initializing = false;
            initialized = true;
        }

        /// <summary>
        /// Pending work means either queued cloud operations or the running flag still set by
        /// add_cloud_file_operation.
        /// </summary>
        static bool hasFilesToSend()
        {
            return files_to_send.Count > 0 || cloud_operations_running;
        }

        /// <summary>
        /// Resets the state that makes init run again and detaches the input callback; game objects
        /// in GameLogic are left as they are.
        /// </summary>
        public static void destroy()
        {
            initializing = false;
            initialized = false;
            fileManager = null;
            DataManagerProxy.save_file_exists_proxy = null;
            DataManagerProxy.load_header_proxy = null;
            DataManagerProxy.load_header_bmp_proxy = null;
            
            InputManager.ControlPositionChangedFromGame = null;
        }

        #endregion

        #region Options

        /// <summary>
        /// Applies and persists the options: reloads the dictionary, switches LocString.lang, fires
        /// OnLanguageChanged only when the language id really changed, mirrors the id into a game
        /// variable and writes Options.bin. Example: going from language 0 to 2 fires the event
        /// once; applying 2 again does not.
        /// </summary>
        public static void apply_save_options()
        {
            fileManager.BeginStorageAccess(StorageAccessRequest.SaveSettings, true);

            DataBase.load_dictionary(GameLogic.options.active_language_id, false);


            // Captured before LocString.lang is overwritten, because the comparison below needs
            // the old id.
            int last_lang = LocString.lang;
            LocString.lang = GameLogic.options.active_language_id;

            if (last_lang != LocString.lang)
            {
                Game_Options.OnLanguageChanged();
            }

            //Update the game variable "current_language" in case the script asks.
            if (GameLogic.variables != null)
            {
                GameLogic.variables[70] = LocString.lang;
            }

            fileManager.writeToFile("Options.bin", GameLogic.options);

            fileManager.EndStorageAccess(StorageAccessRequest.SaveSettings, true);
        }

        /// <summary>
        /// Writes Options.bin as it is, without reloading the dictionary or applying the language,
        /// which is all the input callback set in init needs.
        /// </summary>
        public static void save_options()
        {
            fileManager.BeginStorageAccess(StorageAccessRequest.SaveSettings, true);

            fileManager.writeToFile("Options.bin", GameLogic.options);

            fileManager.EndStorageAccess(StorageAccessRequest.SaveSettings, true);
        }

        #endregion

        #region Achievements

        /// <summary>
        /// Loads Achievements.bin into GameLogic.achievements; a failed read or any exception falls
        /// back to an empty Game_Achievements. If any entry has an id above
        /// DataBase.achievements.Length + 1, the set is rebuilt keeping only entries within range.
        /// Example: with 50 database achievements, ids up to 51 survive and an entry with id 60 is
        /// dropped.
        /// </summary>
        public static void load_achievements()
        {

            fileManager.BeginStorageAccess(StorageAccessRequest.LoadAchievements, false);
            try
            {
                if (!fileManager.tryReadFromFile<Game_Achievements>("Achievements.bin", out GameLogic.achievements))
                {
                    MyDebug.WriteLine("Could not load achievements X1", MyDebug.LogFlags.General);
                    GameLogic.achievements = new Game_Achievements();
                }

                // Covers a read that reports success but yields null; the method returns with
                // achievements still null.
                if (GameLogic.achievements == null)
                {
                    MyDebug.LogMessage(LogType.Error, "achievements is null in load_achievements in DataManager");
                    return;
                }

                // One out-of-range id is enough to trigger the rebuild; all in-range entries are
                // copied into the new set under their own ids.
                if (GameLogic.achievements.Any(x => x.id > DataBase.achievements.Length+1))
                {
                    MyDebug.LogMessage(LogType.Error, "Achievements data is invalid, resetting");
                    Game_Achievements new_achievements = new Game_Achievements();
                    foreach(Game_Achievement achi in GameLogic.achievements)
                    {
                        if (achi.id <= DataBase.achievements.Length + 1)
                        {
                            new_achievements.SetAchi(achi.id, achi);
                        }
                    }
                    GameLogic.achievements = new_achievements;
                }

                
            }
            catch(Exception e)
            {
                MyDebug.LogMessage(LogType.Error, "Could not load achievements : " + e.ToString());
                // Any exception during the read or the rebuild leaves a fresh empty set, so later
                // code never sees a half-built one.
                GameLogic.achievements = new Game_Achievements();
            }

            fileManager.EndStorageAccess(StorageAccessRequest.LoadAchievements, false);
        }

        /// <summary>
        /// Serializes the achievements into a byte array on the calling thread, then writes the
        /// array to disk on a background task, so the caller does not wait for the disk and later
        /// changes to achievements cannot alter the bytes already captured.
        /// </summary>
        public static void save_achievements()
        {
            // In debug mode the debug switch suppresses writing entirely.
            if (ApplicationSettings.DebugMode && DebugSettings.disable_achievement_saving)
			{
                return;
			}
            byte[] array_achievements = null;

            using(MemoryStream ms = new MemoryStream())
			{
                // The null check sits inside the using block, so returning here still disposes the
                // memory stream.
                if (GameLogic.achievements == null)
                {
                    MyDebug.LogMessage(LogType.Error, "achievements is null in save_achievements in DataManager");
                    return;
                }

                using (BinaryWriter sw = new BinaryWriter(ms))
                {
                    GameLogic.achievements.binary_write(sw);
                }

                array_achievements = ms.ToArray();
            };

            

            

            // The task is started and not awaited; its bool result is never observed by this
            // method.
            Task.Factory.StartNew(write_achievements_to_disk, array_achievements);
            return;
        }
        /// <summary>
        /// Runs on the background task: writes the bytes to a temporary file, rotates
        /// Achievements.bin keeping two backups, renames the temporary file into place and queues a
        /// cloud update with the same bytes. Writing the temporary file first means a failed write
        /// leaves the existing Achievements.bin untouched.
        /// </summary>
        static bool write_achievements_to_disk(object obj_memarray)
        {
            fileManager.BeginStorageAccess(StorageAccessRequest.SaveAchievements, true);

            byte[] array_achievements = (byte[])obj_memarray;

            try
            {

                // A leftover temporary file from an earlier run is removed before the new one is
                // opened for writing.
                if (fileManager.FileExists("Achievements_temp"))
                {
                    fileManager.DeleteFile("Achievements_temp");
                }

                using (Stream fs = fileManager.OpenStreamWrite("Achievements_temp"))
                {
                    fs.Write(array_achievements, 0, array_achievements.Length);
                }
            }
            catch (Exception e)
            {
                // Breaks into the debugger only when one is attached; otherwise the error is
                // logged and false is returned before any rotation or rename.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();

                MyDebug.LogError(LogType.Error, "Error on write_achievements_to_disk", e);
                return false;
            }


            // Rotation happens before the rename so the previous Achievements.bin becomes a backup
            // instead of being overwritten.
            fileManager.RotateBackupFiles("Achievements.bin", 2);

            fileManager.RenameFile("Achievements_temp", "Achievements.bin");


            // add_cloud_file only queues the bytes when the service provider requires cloud
            // commits.
            add_cloud_file("Achievements.bin", array_achievements);


            fileManager.EndStorageAccess(StorageAccessRequest.SaveAchievements, true);
            return true;
        }

        /// <summary>
        /// Marks the current player's save as defeated: sets the flag, snapshots the actors of
        /// every party (actors_no_reinf) into playerInfo and rewrites info.bin in the player's main
        /// directory.
        /// </summary>
        internal static void mark_file_as_defeated()
        {
            fileManager.BeginStorageAccess(StorageAccessRequest.IronManAddMark, true);

            GameLogic.playerInfo.iron_nerd_defeated = true;
            GameLogic.playerInfo.actors = GameLogic.parties.SelectMany(x => x.actors_no_reinf).ToArray();

            fileManager.writeToFile(Path.Combine(GameLogic.playerInfo.GetMainDirectory(), "info.bin"), GameLogic.playerInfo);

            fileManager.EndStorageAccess(StorageAccessRequest.IronManAddMark, true);
        }

        /// <summary>
        /// Clears the saves through clear_saves and then extracts the named entry with the saves
        /// zip manager.
        /// </summary>
        internal static void restore_backup_file(string filename)
        {
            clear_saves(filename);
            ApplicationSettings.GetZipManagerFor(FileUsageContext.Saves).extractFile(filename);
        }

        /// <summary>
        /// Delegates entirely to fileManager.CleanUp; the exclude argument plays no part in this
        /// body.
        /// </summary>
        private static void clear_saves(string exclude)
        {
            fileManager.CleanUp();
        }
        #endregion


        #region private World Objects

        /// <summary>
        /// Leaves exactly one player, with index 0.
        /// </summary>
        public static void reset_player_objects()
        {
            GameLogic.players = new Game_Player[] { new Game_Player(0) };
        }

        /// <summary>
        /// Rebuilds the per-player objects. With for_edit there is one creative player and one
        /// message, party and troop; otherwise there is one of each per InputManager.PlayerCount,
        /// indexed 0..PlayerCount-1. Statistics always get maxPlayers entries, the length
        /// load_player_without_rescue also enforces.
        /// </summary>
        private static void create_player_objects(bool for_edit)
        {
            GameLogic.actors = new Game_Actors();

            if (for_edit)
            {
                GameLogic.messages = new Game_Message[] { new Game_Message() };
                GameLogic.parties = new Game_Party[] { new Game_Party(0) };
                // A Game_PlayerCreative array is stored where a Game_Player array is expected,
                // relying on array covariance.
                Game_Player[] creative_players = new Game_PlayerCreative[] { new Game_PlayerCreative() };
                GameLogic.players = creative_players;
                GameLogic.troops = new Game_Troop[] { new Game_Troop(0) };
            }
            else
            {
                GameLogic.messages = new Game_Message[InputManager.PlayerCount];
                GameLogic.parties = new Game_Party[InputManager.PlayerCount];
                GameLogic.players = new Game_Player[InputManager.PlayerCount];
                GameLogic.troops = new Game_Troop[InputManager.PlayerCount];

                for (int i = 0; i < InputManager.PlayerCount; i++)
                {
                    GameLogic.messages[i] = new Game_Message() { player_index = i };
                    GameLogic.parties[i] = new Game_Party(i);
                    GameLogic.players[i] = new Game_Player(i);
                    GameLogic.troops[i] = new Game_Troop(i);
                }
            }

            GameLogic.statistics = new Game_Statistics[MultiplayerSettings.maxPlayers];
            for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
            {
                GameLogic.statistics[i] = new Game_Statistics(i);
            }

            GameLogic.switches = new Game_Switches();

            // The previous variables object is disposed before it is replaced, as
            // load_player_without_rescue also does.
            if (GameLogic.variables != null)
            {
                GameLogic.variables.dispose();
            }

            GameLogic.variables = new Game_Variables();
            // A change to variable 12 calls the same SceneManager refresh handler that options
            // uses for UI color changes.
            GameLogic.variables.Subscribe_Action(12, SceneManager.on_var_12_change_refresh_ui);

            // Options may not exist yet on the first call from init; the handler is assigned,
            // replacing any existing subscribers.
            if (GameLogic.options != null)
            {
                GameLogic.options.on_ui_color_change = SceneManager.on_var_12_change_refresh_ui;
            }
        }

        /// <summary>
        /// Replaces every world-level singleton with a fresh instance. The loaded maps are cleared
        /// and the old island and map disposed first, so the new objects start without maps cached
        /// from the previous game.
        /// </summary>
        private static void create_world_objects()
        {
            
            if (GameLogic.island?.island?.loaded_maps != null)
            {
                GameLogic.island.island.loaded_maps.Clear();
            }

            if (GameLogic.island != null)
            {
                GameLogic.island.dispose();
            }

            if (GameLogic.map != null)
            {
                GameLogic.map.dispose();
            }

            GameLogic.temp = new Game_Temp();
            GameLogic.system = new Game_System();
            GameLogic.timer = new Game_Timer();
            GameLogic.world = new Game_World();
            GameLogic.island = new Game_Island();
            GameLogic.map = new Game_Map();
            GameLogic.tileset = new Game_Tileset();
            GameLogic.event_scheduler = new Game_EventScheduler();
            GameLogic.strings = new Game_Strings();
            GameLogic.quests = new Game_Quests();
            GameLogic.debug = new Game_DebugInfo();
        }
        #endregion

        #region Cloud File Operations

        /// <summary>
        /// Queue of pending cloud operations; add_cloud_file_operation removes every queued entry
        /// that conflicts with a new one before appending it, so the latest operation on a path
        /// replaces older ones.
        /// </summary>
        public static List<CloudFileToSend> files_to_send = new List<CloudFileToSend>();
        /// <summary>
        /// One queued cloud operation: the target name, optional bytes for an update, the kind of
        /// operation and whether it targets a file or a directory.
        /// </summary>
        public class CloudFileToSend
        {
            /// <summary>
            /// Wall-clock UTC ticks at construction, set by the constructor below.
            /// </summary>
            public long created_ticks;
            public string filename = null;
            /// <summary>
            /// Game time copied from GameLogic.system.game_ticks when the entry is queued.
            /// </summary>
            public long game_ticks;

            public byte[] bytes = null;


            /// <summary>
            /// Starts at 0; nothing in this class changes it.
            /// </summary>
            public int Retries = 0;

            
            
            public Operation operation = Operation.update;
            public Subject subject = Subject.file;

            /// <summary>
            /// Source path of a move; filename then holds the destination. Left null for updates
            /// and deletes.
            /// </summary>
            public string original_name = null;

            public CloudFileToSend()
            {
                created_ticks = DateTime.UtcNow.Ticks;
            }

            public override string ToString()
            {
                // Produces, for a directory move from A to B with no bytes, "move directory A to B
                // [created:...,size:0,retries:0,gticks:...]"; size is 0 whenever bytes is null.
                return string.Format("{0} {1} {2} [created:{3},size:{4},retries:{5},gticks:{6}]", operation, subject, operation == Operation.move ? original_name + " to " + filename: filename, created_ticks, bytes == null?0:bytes.Length, Retries, game_ticks);
            }

	        public enum Operation {
                update,
                move,
                delete
            }
            public enum Subject
            {
                file,
                directory
            }
        }

        /// <summary>
        /// Two operations conflict when they name the same path, or when either one targets a
        /// directory whose name the other path starts with. Example: deleting directory "Saves/P"
        /// conflicts with a queued update of "Saves/P/x.zip".
        /// </summary>
        public static bool conflicting_data(CloudFileToSend A, CloudFileToSend B)
        {
            return A.filename == B.filename || (A.subject == CloudFileToSend.Subject.directory && B.filename.StartsWith(A.filename) || (B.subject == CloudFileToSend.Subject.directory && A.filename.StartsWith(B.filename)));
        }

        /// <summary>
        /// Collected by save_game_slot; it is cleared at the start of each directory save and its
        /// count decides that method's result.
        /// </summary>
        static List<Exception> save_game_exceptions = new List<Exception>();

        

        /// <summary>
        /// Sampled on the calling thread right before write_game_to_file runs, which compares it
        /// with the compressed size.
        /// </summary>
        static long available_space = 0;

        /// <summary>
        /// Serializes everything on the calling thread in a fixed order: system.on_before_save, the
        /// player data, world.on_before_save, the world data, world.on_after_save, then header,
        /// preview and fog of war. Only the file write may move to a task, so the game state
        /// captured is the one at call time. Exceptions are not caught here; save_game handles
        /// them.
        /// </summary>
        private static void save_game_without_rescue(bool save_to_cloud, bool allow_parallel_thread, int day, string dirname_final, string dirname_temporary, bool quicksave = false)
        {
            Performance.TC.tick("on_before_save");
            byte[] arrayplayer = null;
            byte[] arrayworld = null;
            byte[] arrayheader = null;
            

            // Must run before any data is dumped so the system object is ready for serialization.
            GameLogic.system.on_before_save();

			Performance.TC.tocktick_console("make_save_player");

			using (var ms = new MemoryStream())
			{
				Marshal.dump(make_save_player(), ms);
				arrayplayer = ms.ToArray();
			}

			Performance.TC.tocktick_console("world.on_before_save");

			// The world's before and after hooks surround only the world dump; the header is built
			// after on_after_save.
			GameLogic.world.on_before_save(quicksave);

			Performance.TC.tocktick_console("make_save_world");

			using (var ms = new MemoryStream())
			{
				Marshal.dump(make_save_world(), ms);
				arrayworld = ms.ToArray();
			}

			Performance.TC.tocktick_console("on_after_save");

			GameLogic.world.on_after_save(quicksave);

			Performance.TC.tocktick_console("make_save_header");

			using (var ms = new MemoryStream())
			{
				Marshal.dump(make_save_header(), ms);
				arrayheader = ms.ToArray();
			}

			Performance.TC.tocktick_console("save_character_preview");

			// May be null when the preview bitmap cannot be built; write_game_to_file then leaves
			// preview.bin out of the zip.
			var arraypreview = save_characters_preview();

			Performance.TC.tocktick_console("SaveFogOfWar");

			var fogofwararray = SaveFogOfWar();


			Performance.TC.tocktick_console("write_game_to_disk");

			MyDebug.WriteLine("? Creating character preview bitmap and saving it to mem", MyDebug.LogFlags.General);

            // Measured once per save; the background write uses this snapshot, not a fresh
            // reading.
            available_space = fileManager.getAvailableSpace();

            // When a task is used, exceptions thrown by write_game_to_file go to the unobserved
            // task instead of the caller, so save_game's retry only reacts to failures in the
            // serialization above.
            if (!allow_parallel_thread)
                write_game_to_file(save_to_cloud, day, dirname_final, dirname_temporary, arrayplayer, arrayworld, arrayheader, arraypreview, fogofwararray);
            else
                Task.Factory.StartNew(() => write_game_to_file(save_to_cloud, day, dirname_final, dirname_temporary, arrayplayer, arrayworld, arrayheader, arraypreview, fogofwararray));

            // With a background task this timing covers only starting the task, not the write.
            Performance.TC.tock_console("write_game_to_disk");
        }

        /// <summary>
        /// Zips the byte arrays in memory, checks the free space, writes the zip to the temporary
        /// name and, when the final name differs, removes a same-named directory, rotates backups
        /// and renames the file into place. The bytes are kept for a cloud commit, and a save for a
        /// specific day is then also copied over the main (day -1) save file.
        /// </summary>
        private static void write_game_to_file(bool save_to_cloud, int day, string filename_final_no_ext, string filename_temp_no_ext, byte[] arrayplayer, byte[] arrayworld, byte[] arrayheader, byte[] arraypreview, byte[] fogofwararray)
        {

            
            // A second write while one is in progress returns at once without writing and without
            // opening a storage access block.
            if (saving_to_disk)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                else
                    MyDebug.LogMessage(LogType.Error, "Tried saving to disk while andother save was in progress");

                return;
            }

            // Set before the storage access begins; the finally block below clears it on success
            // and on every failure.
            saving_to_disk = true;

            fileManager.BeginStorageAccess(StorageAccessRequest.SaveGame, true);

            

            byte[] final_array_for_cloud_saving = null;

            string filename_temp = filename_temp_no_ext + ".zip";
            string filename_final = filename_final_no_ext + ".zip";

            try
            {

				var zipmanager = ApplicationSettings.GetZipManagerFor(FileUsageContext.Saves);

				var files = new List <Tuple<string, byte[]>>();

				// player.bin, world.bin and header.header are always added; fow.bin and
				// preview.bin only when their arrays are not null.
				files.AddRange( new [] {
					new Tuple<string, byte[]>("player.bin", arrayplayer),
					new Tuple<string, byte[]>("world.bin", arrayworld),
					new Tuple<string, byte[]>("header.header", arrayheader)
				});

				if (fogofwararray != null)
					files.Add(new Tuple<string, byte[]>("fow.bin", fogofwararray));
                
				if (arraypreview != null)
					files.Add(new Tuple<string, byte[]>("preview.bin", arraypreview));

				// Missing player or world data stops the save through the generic catch below,
				// which reports the error and rethrows.
				if (arrayplayer == null)
					throw new NullReferenceException("arrayplayer");
				if (arrayworld == null)
					throw new NullReferenceException("arrayworld");
				if (zipmanager == null)
					throw new NullReferenceException("arrayheader");
				if (zipmanager == null)
					throw new NullReferenceException("zipmanager");
				if (fileManager == null)
					throw new NullReferenceException("fileManager");

				// The whole zip is built in memory first, so its exact size is known before
				// anything touches the disk.
				using (var ms = new MemoryStream())
				{
                    zipmanager.packBytesToStream(files.ToArray(),  ms);

					// Rewound so the copy below starts from the first byte of the zip.
					ms.Position = 0;
                    long final_size = ms.Length;

                    // Ensure suficient space is available, taking into account the extra space the Stream.CopyTo size can reach
                    if (available_space < final_size * 1.25f)
                    {
                        // Sizes are reported in kilobytes. Example: 500,000 bytes free and a
                        // 450,000-byte zip fails because 450,000 * 1.25 = 562,500 exceeds the free
                        // space, and the message shows 488 and 439.
                        string insufficient_space_error_msg = Vocab.get("save_insufficient_space_format2", available_space /1024, final_size / 1024);
                        // HResult 112 is one of the two values the IOException handler below
                        // treats as disk full, so this case shows a message instead of being
                        // rethrown.
                        throw new IOException(insufficient_space_error_msg, 112);
                    }

					// Only the temporary file is written here; the final name is replaced later by
					// a rename.
					using (var fsfinal = fileManager.CreateFile(filename_temp))
                    {
                        ms.MyCopyTo(fsfinal);
					}

                    // The bytes are kept only when a day save or a cloud commit may need them;
                    // otherwise the memory stream is dropped with its content.
                    if (day != -1 || (GameLogic.serviceprovider != null && GameLogic.serviceprovider.cloud_saves_require_commit))
                    {
                        final_array_for_cloud_saving = ms.ToArray();
                    }
				}

				// When the final and temporary names are the same, as save_game_for_error_report
				// passes them, the written file is already the result and no rotation or rename
				// happens.
				if (filename_final_no_ext != filename_temp_no_ext)
				{
					// The normal save keeps backups_to_keep backups; a save for a specific day
					// keeps one.
					int num_backups = day == -1 ? backups_to_keep : 1;

					// An unzipped directory with the same base name, and its backup directories,
					// are removed so only the zip form of this save remains.
					DeleteEquivalentDirectoryAndBackups(filename_final, num_backups);
					// Rotating before the rename turns the previous final file into a backup
					// instead of losing it.
					fileManager.RotateBackupFiles(filename_final, num_backups);

					// The rename is tried up to twice, 2 seconds apart. If both fail, after a
					// further 4-second wait the _bk_0 backup is renamed back to the final name
					// when it exists; otherwise the first exception is rethrown as the inner
					// exception.
					try
					{
						fileManager.RenameFile(filename_temp, filename_final, overwrite: true);
					}
					catch (Exception e)
					{
						MyDebug.WriteLine("exception while renaming file : " + e.ToString(), MyDebug.LogFlags.General);
						TaskSupport.Sleep(2000);
						try
						{
							fileManager.RenameFile(filename_temp, filename_final, overwrite: true);
						}
						catch (Exception ee)
						{
							TaskSupport.Sleep(4000);
							MyDebug.WriteLine("exception while renaming file 2x : " + ee.ToString(), MyDebug.LogFlags.General);
							// The _bk_0 name matches the first backup name that
							// try_load_day_from_file falls back to for the main save.
							if (fileManager.FileExists(filename_final + "_bk_0"))
								fileManager.RenameFile(filename_final + "_bk_0", filename_final);
							else
								throw new Exception("Unable to rename final directory. See inner exception.", e);
						}
					}
				}
			}
			catch(IOException ioex)
			{
                // Disk-full errors, including the space check above, only post a message on the UI
                // thread; the exception is swallowed and the method continues, but the cloud step
                // is skipped for the space check because the bytes are captured after the
                // temporary file is written.
                if ((ioex.HResult == 112) || (ioex.HResult == 39))
                {
                    // disk full

                    TaskSupport.RunOnUIThread(() => { MessageManager.create(0, "Could not save game: " + ioex.Message); });
                }
                else
                {
                    // Other IO errors end the storage access with false, show an error and rethrow
                    // wrapped; EndStorageAccess failures are ignored so the original error is the
                    // one that surfaces.
                    try
                    {
                        fileManager.EndStorageAccess(StorageAccessRequest.SaveGame, false);
                    }
                    catch { }

                    MessageManager.create_error_message("Input-Output Error while saving game.");
                    

                    MyDebug.WriteLine("IOError while writing game to disk, before cloud saving. Check Inner Exception for details. " + ioex.ToString(), MyDebug.LogFlags.General);

                    throw new Exception("IOError while writing game to disk, before cloud saving. Check Inner Exception for details.", ioex);
                }
            }
            catch(Exception e)
            {
                // Any other failure follows the same pattern: end access with false, report, and
                // rethrow wrapped with the original as the inner exception.
                try
                {
                    fileManager.EndStorageAccess(StorageAccessRequest.SaveGame, false);
                }
                catch { }

                MessageManager.create_error_message("Error while saving game.");
                MyDebug.WriteLine("Error while writing game to disk, before cloud saving. Check Inner Exception for details. " + e.ToString(), MyDebug.LogFlags.General);

                throw new Exception("Error while writing game to disk, before cloud saving. Check Inner Exception for details.", e);
            }
            finally
            {
                saving_to_disk = false;
            }

            // Queues the cloud commit only when the bytes were captured, this save asked for the
            // cloud and the provider requires commits.
            if ((final_array_for_cloud_saving != null) && save_to_cloud && GameLogic.serviceprovider != null && GameLogic.serviceprovider.cloud_saves_require_commit)
            {
                add_cloud_file(filename_final, final_array_for_cloud_saving);
            }

            // A save for a specific day also replaces the main (day -1) save file with a copy of
            // the file just written.
            if (day != -1)
            {
                if (!fileManager.FileExists(filename_final))
                {
                    MyDebug.WriteLine("! Autosave file does not exist!", MyDebug.LogFlags.General);
                }
                else
                {
                    MyDebug.WriteLine("? Deleting old files before day save", MyDebug.LogFlags.General);

                    MyDebug.WriteLine("? Rotating backup files", MyDebug.LogFlags.General);


                    string dailysave_name = GameLogic.playerInfo.GetDailySaveDirectory(-1) + ".zip";

                    // The main save's backups are rotated and the file deleted before the copy, so
                    // the copy never collides with an existing file.
                    fileManager.RotateBackupFiles(dailysave_name, backups_to_keep);

                    if (fileManager.FileExists(dailysave_name))
                        fileManager.DeleteFile(dailysave_name);

                    MyDebug.WriteLine("? Copy autosave file from " + filename_final + " to " + dailysave_name, MyDebug.LogFlags.General);

                    fileManager.CopyFile(filename_final, dailysave_name);


                    MyDebug.WriteLine("+ Daily Save Completed", MyDebug.LogFlags.General);
                }
            }

            // Reached after success and after a swallowed disk-full error; the other failures
            // ended the access and rethrew above.
            fileManager.EndStorageAccess(StorageAccessRequest.SaveGame, true);
        }

        /// <summary>
        /// Removes the unzipped form of a zip save. Example: "dir/name.zip" maps to the directory
        /// "dir/name", which is deleted with up to nbackups of its backup directories.
        /// </summary>
        private static void DeleteEquivalentDirectoryAndBackups(string filename_final, int nbackups)
        {
            //Chemin d'accès de base
            string deleteDir = Path.Combine(Path.GetDirectoryName(filename_final), Path.GetFileNameWithoutExtension(filename_final));
            //On supprime le répertoire d'origine s'il existe
            if (fileManager.DirectoryExists(deleteDir))
                fileManager.DeleteDirectory(deleteDir);
            //Puis on supprime les backups du style _bk_{index} s'il existe
            fileManager.ClearBackupDirectories(deleteDir, nbackups);
        }

        /// <summary>
        /// Queues a cloud operation when the service provider requires commits and does nothing
        /// otherwise; GameLogic.serviceprovider must be set. Example: a queued update of
        /// "dir/x.zip" is removed when a delete of directory "dir" arrives, because the directory
        /// name is a prefix of the file path.
        /// </summary>
        private static void add_cloud_file_operation(string filename_final, byte[] compressed_bytes, CloudFileToSend.Operation operation, CloudFileToSend.Subject subject, string filename_original_move)
        {
            if (!GameLogic.serviceprovider.cloud_saves_require_commit)
                return;

            CloudFileToSend new_op = new CloudFileToSend() { filename = filename_final, bytes = compressed_bytes, game_ticks = GameLogic.system.game_ticks, operation = operation, subject = subject };

            if (filename_original_move != null)
            {
                new_op.original_name = filename_original_move;
            }

            // Searches a copy of the list so entries can be removed from the real list inside the
            // loop; the search repeats until no conflicting entry remains.
            var old_op = files_to_send.ToArray().FirstOrDefault(x => conflicting_data(x, new_op));

            while (old_op != null)
            {// Remove a previous operation on same file or directory.
                files_to_send.Remove(old_op);
             
                MyDebug.LogMessage(LogType.Maintenance, $"[Maintenance] Removing existing operation {old_op} as it is conflicting with new operation {new_op}");

                old_op = files_to_send.ToArray().FirstOrDefault(x => conflicting_data(x, new_op));
            }

            // The flag is raised together with the new entry so hasFilesToSend reports work right
            // away.
            cloud_operations_running = true;
            files_to_send.Add(new_op);
        }

        /// <summary>
        /// Queues a file update carrying the given bytes; this is also the delegate
        /// DataManagerProxy.commit_data points to.
        /// </summary>
        static void add_cloud_file(string filename_final, byte[] compressed_bytes)
        {
            add_cloud_file_operation(filename_final, compressed_bytes, CloudFileToSend.Operation.update, CloudFileToSend.Subject.file, null);
        }

        private static void add_cloud_file_delete(string filename_final)
        {
            add_cloud_file_operation(filename_final, null, CloudFileToSend.Operation.delete, CloudFileToSend.Subject.file, null);
        }

        private static void add_cloud_dir_delete(string filename_final)
        {
            add_cloud_file_operation(filename_final, null, CloudFileToSend.Operation.delete, CloudFileToSend.Subject.directory, null);
        }

        /// <summary>
        /// For moves, filename holds the destination and original_name the source, which is the
        /// order ToString prints them in.
        /// </summary>
        private static void add_cloud_dir_move(string filename_original, string filename_final)
        {
            add_cloud_file_operation(filename_final, null, CloudFileToSend.Operation.move, CloudFileToSend.Subject.directory, filename_original);
        }

        #region save game without encrypting/compressing

        /// <summary>
        /// Saves to the numbered slot directory and throws an AggregateException holding every
        /// collected error when the save fails, so this overload returns only true. Example: slot 0
        /// saves to "Save_01".
        /// </summary>
        internal static bool save_game_slot(int slot_id)
        {
            string dirname = make_slot_dirname(slot_id);
            
            var ret = save_game_slot(dirname, false);

            if (!ret)
            {
                throw new AggregateException(string.Format("Save failed, {0} exceptions", save_game_exceptions.Count), save_game_exceptions.ToArray());
            }

            return ret;
        }

        /// <summary>
        /// Writes an uncompressed save directory. An existing directory is first renamed to dirname
        /// + "_bak", replacing any older _bak. Errors are caught and recorded, so a partly written
        /// directory can remain, and the result is true only when nothing was recorded.
        /// </summary>
        internal static bool save_game_slot(string dirname, bool quick)
        {
            bool saved_params = false;
            save_game_exceptions.Clear();

            try
            {
                string bak_dirname = dirname + "_bak";
                if (fileManager.DirectoryExists(dirname))
                {
                    if (fileManager.DirectoryExists(bak_dirname))
                    {
                        fileManager.DeleteDirectory(bak_dirname);
                    }

                    fileManager.RenameDirectory(dirname, dirname + "_bak");
                }

                // Created fresh after the rename, so files from the previous save in this
                // directory cannot mix with the new ones.
                fileManager.CreateDirectory(dirname);

                // header
                string filename = Path.Combine(dirname, "header.header");

                using (Stream fs = fileManager.OpenStreamWrite(filename))
                {
                    // The system hook runs just before the header dump, as in
                    // save_game_without_rescue.
                    GameLogic.system.on_before_save();

                    Marshal.dump(make_save_header(), fs);
                }

                // player.bin
                filename = Path.Combine(dirname, "player.bin");

                using (Stream fs = fileManager.OpenStreamWrite(filename))
                {
                    Marshal.dump(make_save_player(), fs);
                }

                //world.bin
                filename = Path.Combine(dirname, "world.bin");

                using (Stream fs = fileManager.OpenStreamWrite(filename))
                {
                    GameLogic.world.on_before_save(quick);

                    // Set right after world.on_before_save, so on_after_save below still runs when
                    // dumping the world throws, keeping the two world hooks paired.
                    saved_params = true;

                    Marshal.dump(make_save_world(), fs);
                }

                // preview.bin
                filename = Path.Combine(dirname, "preview.bin");

                var bytesarray = save_characters_preview();
                // The preview file is written only when a preview bitmap could be built.
                if (bytesarray != null)
                {
                    using (Stream fs = fileManager.OpenStreamWrite(filename))
                    {
                        fs.Write(bytesarray, 0, bytesarray.Length);
                    }
                }

                    
                //fog.bin
                filename = Path.Combine(dirname, "fow.bin");
                // The fog-of-war file is always written, even when no cells are stored; the array
                // then holds just the count and, depending on the version, the size fields.
                var arraypreview = SaveFogOfWar();
                using (Stream fs = fileManager.OpenStreamWrite(filename))
				{
					fs.Write(arraypreview, 0, arraypreview.Length);
				}
			}
            catch(Exception e)
            {
                MyDebug.WriteLine("Error saving game:", MyDebug.LogFlags.General);

                MyDebug.WriteLine(e);

                save_game_exceptions.Add(e);
            }

            // The after hook runs outside the main try block, and its own failure is also recorded
            // as a save error.
            if (saved_params)
            {
                try
                {
                    GameLogic.world.on_after_save(quick);
                }
                catch (Exception e)
                {
                    save_game_exceptions.Add(e);
                }
            }


            return save_game_exceptions.Count == 0;
        }

        #endregion

    #endregion




        #region Character Preview
        /// <summary>
        /// Builds a strip of party sprites: each battle actor of every party gets a cell as wide as
        /// the widest sprite, centred in its cell and aligned to the bottom edge. Example: sizes
        /// 32x48 and 24x40 give a 64x48 bitmap, with the second sprite drawn at x = 32 + (32 - 24)
        /// / 2 = 36 and y = 48 - 40 = 8.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Portability", "CA1416:ValidatePlatformCompatibility", Justification = "This is supposed to be an internal version of the object")]
		private static byte[] save_characters_preview()
        {
            Game_BattleCharacter[] chars = GameLogic.parties.SelectMany(x => x.battle_actors).Select(x => GameLogic.actors[x].character).ToArray();
            var sizes = chars.Select(x => Sprite.GetCharacterSize(x.character_name)).ToArray();
            var max_height = sizes.Max(x => x[1]);
            var square_size = sizes.Max(x => x[0]);
            var total_width = chars.Length * square_size;

            Bitmap final_bitmap = null;
            Bitmap[] char_bitmaps = new Bitmap[chars.Length];
            try
            {
                final_bitmap = new Bitmap(total_width, max_height);
                for (int i = 0; i < chars.Length; i++)
                {
                    var ch = chars[i];
                    // Names starting with "*" go through the composite bitmap path; all others are
                    // plain character bitmaps.
                    if (ch.character_name.StartsWith("*"))
                    {
                        char_bitmaps[i] = GraphicCache.composite_bitmap(ch.character_name);
                    }
                    else
                    {
                        char_bitmaps[i] = GraphicCache.character(ch.character_name);
                    }
                }

                final_bitmap.begin_batch(false);
            }
            catch
            {
                // A failure while creating the bitmaps returns null, so the save goes on without a
                // preview.
                return null;
            }

            try
            {
                int minx = 0;
                int maxy = final_bitmap.height;

                for (int i = 0; i < chars.Length; i++)
                {
                    var ch = chars[i];
                    var bmp = char_bitmaps[i];
                    var rect = new Rect(0, 0, sizes[i][0], sizes[i][1]);
                    final_bitmap.batch_blt(minx + (square_size - sizes[i][0]) / 2, maxy - sizes[i][1], bmp, rect);
                    minx += square_size;
                }
            }
            catch (Exception e)
            {
				MyDebug.WriteLine("! An error happened during write of the character preview bitmap", MyDebug.LogFlags.General);

				// Rethrows the inner exception when one exists, otherwise the exception itself,
				// with its original stack trace kept by ExceptionDispatchInfo.
				ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }
            finally
            {
                // The batch begun above is always ended, including when the drawing throws.
                final_bitmap.end_batch();
            }

            Console.WriteLine("PS4: writing character preview");

            var final_array = final_bitmap.saveToMem();

            MyDebug.WriteLine("+ Creating character preview bitmap terminated", MyDebug.LogFlags.General);

            return final_array;
        }

        #endregion

        #region LoadGame Without Encryption for the editor

        /// <summary>
        /// Slot numbers are one-based and zero-padded to two digits: slot 0 is "Save_01", slot 9 is
        /// "Save_10".
        /// </summary>
        private static string make_slot_dirname(int slot_id)
        {
            return string.Format("Save_{0:00}", slot_id + 1);
        }

        internal static bool load_game_slot(int slot_id)
        {
            string dirname = make_slot_dirname(slot_id);

            return load_game_slot(dirname, false);
        }

        /// <summary>
        /// Loads a save by name. A zip load that fails returns false before any post-load step,
        /// while a directory load throws on failure. After loading, the player count is matched to
        /// the input count, the map is configured and the final fix-ups run, in that order.
        /// </summary>
        internal static bool load_game_slot(string dirname, bool debug)
        {
            DataBase.clear_cached_islands();

            setup_all_items();

            string filepath = dirname;

            // A name without ".zip", or one that does not exist as given, gets ".zip" appended.
            // Example: "Save_01" becomes "Save_01.zip"; when that zip is missing too, the
            // directory "Save_01" is loaded instead.
            if (!dirname.Contains(".zip") || !fileManager.FileExists(filepath))
            {
                filepath = dirname + ".zip";
            }

            if (fileManager.FileExists(filepath))
            {
                if (load_game_slot_from_file(filepath) != LoadFileError.None)
                    return false;
            }
            else
            {
                load_game_slot_from_directory(dirname);
            }

            // In debug loads each player i is bound to input i and the remaining inputs become
            // free gamepads. Example: two players and four max players give player_to_input_index
            // {0,1} and free_gamepad_index {2,3}.
            if (debug)
            {
                InputManager.PlayerCount = GameLogic.players.Length;
                InputManager.player_to_input_index = Enumerable.Range(0, GameLogic.players.Length).ToArray();
                InputManager.on_player_to_input_index_changed();

                MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString(), MyDebug.LogFlags.General);

                InputManager.free_gamepad_index = Enumerable.Range(0, MultiplayerSettings.maxPlayers).Where(x => !InputManager.player_to_input_index.Contains(x)).ToArray();
            }



            // Runs before configure_map_after_loading so map setup sees the final players array,
            // and before perform_final_operations, which applies the moves and interpreters this
            // step may queue.
            refresh_player_count();

            configure_map_after_loading();

            perform_final_operations(new_game: false);

            Sound.play_load();
            LocString.lang = GameLogic.options.active_language_id;
            ApplicationSettings.is_editor = false;
            return true;
        }

        /// <summary>
        /// Loads player data, then world data and optional fog of war, from a save zip, then
        /// switches the island set if needed and resets Game_Temp. Failures are mapped to
        /// LoadFileError: InvalidDlcConfiguration, with the missing list in error_extra, when the
        /// wrapped cause is that exception, otherwise ExceptionWhileOpeningZip. A world failure
        /// occurs after the player data has already replaced GameLogic's player state.
        /// </summary>
        private static LoadFileError load_game_slot_from_file(string filename)
        {
            var zipmanager = ApplicationSettings.GetZipManagerFor(FileUsageContext.Saves);

            LoadFileError ret = LoadFileError.None;
            try
            {
				var zip = zipmanager.Open(filename, keepinmemory: false);
				try
				{
					try
					{
						using (var s = zipmanager.getFile(zip, "player.bin"))
						{
							load_player_without_rescue(s);
						}
					}
					catch (Exception e)
					{
						throw new Exception("Player could not be loaded", e);
					}

					try
					{
						using (var s = zipmanager.getFile(zip, "world.bin"))
						{
							load_world_without_rescue(s);
						}

						using (var s = zipmanager.getFile(zip, "fow.bin"))
						{
							// getFile may return null for a missing entry, so a zip without
							// fow.bin still loads.
							if (s != null)
								load_fow_from_stream(s);
						}

						// The set is switched only for a positive island id, and active islands
						// are refreshed only when the set actually changed.
						var old_set = DataBase.island_set;
						if (GameLogic.island.island_id > 0)
						{
							var new_set = DataBase.world.islands[GameLogic.island.island_id].island_set;

							GameLogic.set_island_set(new_set);
						}

						if (old_set != DataBase.island_set)
							GameLogic.world.refresh_active_islands();

						GameLogic.temp = new Game_Temp();
					}
					catch (Exception e)
					{
						throw new Exception("World could not be loaded", e);
					}
				}
				catch (Exception e)
				{
					MyDebug.WriteLine(e.ToString(), MyDebug.LogFlags.General);

					// The wrappers above put the original exception in InnerException, which is
					// why the DLC check looks one level down.
					if (e.InnerException != null && e.InnerException is InvalidDlcConfigurationException)
					{
                        error_extra = (e.InnerException as InvalidDlcConfigurationException).missing_dlc_list;
						ret = LoadFileError.InvalidDlcConfiguration;
					}
					else
					{
						ret = LoadFileError.ExceptionWhileOpeningZip;
					}
				}
				finally
				{
					// The zip is closed whether loading succeeded or not.
					zipmanager.Close(zip, true);
				}
			}
			catch
			{
				// Reached when opening or closing the zip throws; both cases report
				// ExceptionWhileOpeningZip.
				ret = LoadFileError.ExceptionWhileOpeningZip;
			}


			return ret;
        }

        /// <summary>
        /// Holds the missing DLC list from the last InvalidDlcConfiguration failure; nothing in
        /// this class resets it.
        /// </summary>
        public static object error_extra = null;

        /// <summary>
        /// Loads an uncompressed save directory, accepting player.bin or player.player and
        /// world.bin or world.world. Errors are rethrown wrapped as player or world failures. Only
        /// the island set is switched here; active islands are not refreshed as in the zip path.
        /// </summary>
        private static void load_game_slot_from_directory(string dirname)
        {
            try
            {
                string filename = Path.Combine(dirname, "player.bin");
                if (!fileManager.FileExists(filename))
                {
                    filename = Path.Combine(dirname, "player.player");

                    if (!fileManager.FileExists(filename))
                        throw new Exception("File not found");
                }

                using (Stream s = fileManager.OpenStreamRead(filename))
                {
                    load_player_without_rescue(s);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Player could not be loaded", e);
            }

            string filename_2 = Path.Combine(dirname, "world.bin");

            if (!fileManager.FileExists(filename_2))
                filename_2 = Path.Combine(dirname, "world.world");

            try
            {
                using (Stream s = fileManager.OpenStreamRead(filename_2))
                {
                    load_world_without_rescue(s);
                }

                LoadFogOfWar(dirname);

                if (GameLogic.island.island_id > 0)
                    GameLogic.set_island_set(DataBase.world.islands[GameLogic.island.island_id].island_set);

                GameLogic.temp = new Game_Temp();

            }
            catch (Exception e)
            {
                throw new Exception("World could not be loaded", e);
            }

        }

        #endregion

        #region LoadWorld without encryption (for replays)


        internal static bool record_on_next_load = false;

        /// <summary>
        /// Loads only the world from a daily save directory. day -2 means the directory is derived
        /// from the given file name; otherwise it is derived from the day. The world file is tried
        /// as world.bin, then the name from make_world_filename, then any file with the same
        /// extension, and on failure the chosen path with "_backup" appended is tried.
        /// </summary>
        public static bool load_world(PlayerInfo info, int day, string filename)
        {
            bool success = false;

            string dirname = info.GetMainDirectory();

            string pp = "";

            if (day == -2)
            {
                pp = info.GetDailySaveDirectory(Path.GetFileName(filename));
            }
            else
            {
                pp = info.GetDailySaveDirectory(day);
            }

            var cfile = Path.Combine(pp, "world.bin");
            if (!fileManager.FileExists(cfile))
                cfile = Path.Combine(pp, info.make_world_filename());

            if (!(fileManager.FileExists(cfile)))
                cfile = fix_filename_wrong(cfile);



            try
            {
                using (Stream fs = fileManager.OpenStreamRead(cfile))
                {
                    load_world_without_rescue(fs);
                }
                LoadFogOfWar(pp);

                success = true;
            }
            catch (Exception e)
            {
                MyDebug.WriteLine(e.Message, MyDebug.LogFlags.General);
            }

            if (!success)
            {
                try
                {
                    // The backup path is the chosen path plus a suffix. Example: "dir/world.bin"
                    // becomes "dir/world.bin_backup".
                    cfile += "_backup";
                    using (Stream fs = fileManager.OpenStreamRead(cfile))
                    {
                        load_world_without_rescue(fs);
                    }

                    LoadFogOfWar(pp);

                    success = true;
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(e.Message, MyDebug.LogFlags.General);
                }
            }


            return success;
        }


        /// <summary>
        /// Loads a daily save zip. For day -2 the name derived from the file is used as is;
        /// otherwise ".zip" is appended. A missing file returns FileNotFound and a DLC error
        /// returns at once. For day -1 a zip error walks _bk_0, _bk_1 and so on until one loads or
        /// the next backup is missing; other days fail at the first zip error.
        /// </summary>
        internal static LoadFileError try_load_day_from_file(PlayerInfo info, int day, string filename_to_play)
        {
            string dirname = info.GetMainDirectory();
            string dailysave_dir = "";
            string dailysave_dir_compressed = "";

            if (day == -2)
            {
                dailysave_dir = info.GetDailySaveDirectory(Path.GetFileName(filename_to_play));
                dailysave_dir_compressed = dailysave_dir;
            }
            else
            {
                dailysave_dir = info.GetDailySaveDirectory(day);
                dailysave_dir_compressed = dailysave_dir + ".zip";
            }


            if (fileManager.FileExists(dailysave_dir_compressed))
            {
                MyDebug.WriteLine("filemanager exists " + dailysave_dir_compressed, MyDebug.LogFlags.General);
                
                var lastLoadError = load_game_slot_from_file(dailysave_dir_compressed);
                //Gestion des fichiers corrompus
                int backup_index = -1;

                if (lastLoadError == LoadFileError.InvalidDlcConfiguration)
                {
                    return lastLoadError;
                }

                while (lastLoadError == LoadFileError.ExceptionWhileOpeningZip)
                {
                    MyDebug.WriteLine("error ExceptionWhileOpeningZip " + dailysave_dir_compressed, MyDebug.LogFlags.General);

                    // Example: the main zip fails, _bk_0 fails and _bk_1 loads, so the loop ends
                    // with None; if _bk_2 were needed and missing, ExceptionWhileOpeningZip is
                    // returned.
                    backup_index++;

                    if (day == -1)
                    {
                        dailysave_dir = info.GetDailySaveDirectory(day);
                        dailysave_dir_compressed = dailysave_dir + ".zip" + $"_bk_{backup_index}";
                        
                        if (fileManager.FileExists(dailysave_dir_compressed))
                        {
                            lastLoadError = load_game_slot_from_file(dailysave_dir_compressed);
                        }
                        else
                        {
                            return LoadFileError.ExceptionWhileOpeningZip;
                        }

                    }
                    else
                    {
                        return LoadFileError.ExceptionWhileOpeningZip;
                    }
                }
            }
            else
            {
                MyDebug.WriteLine("FileNotFound " + dailysave_dir_compressed, MyDebug.LogFlags.General);
                return LoadFileError.FileNotFound;
            }


            return LoadFileError.None;
        }

        
        /// <summary>
        /// Prefers the single fow.bin file; otherwise reads a FOW directory holding one file per
        /// cell, where the four-digit number in each name is the linear cell index. Unreadable
        /// files are logged and skipped, so the other cells still load.
        /// </summary>
        private static void LoadFogOfWar(string dirname)
        {
        	var fow_directory = Path.Combine(dirname, "FOW");

            string fowBinFile = Path.Combine(dirname, "fow.bin");
            if (fileManager.FileExists(fowBinFile))
            {
                try
                {
                    using (Stream fileStream = fileManager.OpenStreamRead(fowBinFile))
                    {
                        load_fow_from_stream(fileStream);
                    }
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine("Cannot load Fog of war file : " + fowBinFile, MyDebug.LogFlags.General);
                    MyDebug.WriteLine(e);
                }

            }
            else if (fileManager.DirectoryExists(fow_directory))
            {
				// Captures exactly four digits after "fogofwar_"; names without a match are
				// skipped by the empty check below.
				Regex index = new Regex(@"fogofwar_(\d\d\d\d)");

				foreach (string name in fileManager.GetFiles(fow_directory, "fogofwar_*", false))
				{//fwow_filename_format = "fogofwar_%.4d"
					string p = Path.GetFileNameWithoutExtension(name);

					int index_parsed = 0;
					try
					{
						string index_string = index.Match(name)?.Groups[1]?.Value;
						if (index_string == null || string.IsNullOrEmpty(index_string))
							continue;

						index_parsed = int.Parse(index_string);

						using (Stream fileStream = fileManager.OpenStreamRead(Path.Combine(fow_directory, name)))
						{
							var file_bytes = new byte[fileStream.Length];
							fileStream.Read(file_bytes, 0, (int)fileStream.Length);
							// The linear index is split by the matrix width. Example: index 13
							// with size_x 8 goes to cell (5, 1), since 13 % 8 = 5 and 13 / 8 = 1.
							GameLogic.world.fogofwar[index_parsed % GameLogic.world.fogofwar.size_x, index_parsed / GameLogic.world.fogofwar.size_x] = new FogOfWarElement(file_bytes);
						}
					}
					catch (Exception e)
					{
						MyDebug.WriteLine("Cannot load Fog of war file : " + name, MyDebug.LogFlags.General);
						MyDebug.WriteLine(e);
					}
				}
			}
        }

        /// <summary>
        /// Reads the format SaveFogOfWar writes: an int32 count, then, when
        /// GameData_World.version_id is at least 214, int32 width and height, then count records of
        /// int32 index, int32 length and that many raw bytes. Without the size fields the grid is
        /// taken as 8 by 7. A matrix of different dimensions is replaced with an empty one of the
        /// stored size.
        /// </summary>
        private static void load_fow_from_stream(Stream fs)
		{
			using (BinaryReader sr = new BinaryReader(fs))
			{
				int count = sr.ReadInt32();

                int size_x = 8;
                int size_y = 7;

				if (GameData_World.version_id >= 214)
				{
					size_x = sr.ReadInt32();
					size_y = sr.ReadInt32();

                    if (size_x != GameLogic.world.fogofwar.size_x || size_y != GameLogic.world.fogofwar.size_y)
                    {
                        GameLogic.world.fogofwar = new SparseMatrix2Val<FogOfWarElement>(size_x, size_y);
                    }
				}



				for (int i = 0; i < count; i++)
				{
					int index = sr.ReadInt32();
					int size = sr.ReadInt32();
					byte[] array = new byte[size];
					fs.Read(array, 0, size);
					var e = new FogOfWarElement(array);
					// The same index split as the directory format: index 20 with size_x 8 is cell
					// (4, 2).
					GameLogic.world.fogofwar[index % size_x, index / size_x] = e;
				}
			}
		}

		/// <summary>
		/// Writes every non-null fog cell in the format load_fow_from_stream reads. A cell is
		/// re-encoded to PNG only when it was touched or has no cached bytes, and the result is
		/// cached in original_data so unchanged cells reuse their bytes. Example: with size_x 8,
		/// cell (3, 2) is stored under index 3 + 2 * 8 = 19.
		/// </summary>
		private static byte[] SaveFogOfWar()
		{
			Dictionary<int, byte[]> memory_streams = new Dictionary<int, byte[]>();

			foreach (var v in GameLogic.world.fogofwar.with_indices)
			{
				if (v.value != null)
				{
					var fow = v.value;
					int index = v.x + v.y * GameLogic.world.fogofwar.size_x;

					if (fow.touched || fow.original_data == null)
					{
						fow.touched = false;
						System.Console.WriteLine(string.Format("PS4: writing FOW {0},{1}", v.x, v.y));
                        
						fow.original_data = fow.texture.SavePngToMemory(false);
					}

					memory_streams[index] = fow.original_data;
				}
			}

			// Initial capacity: 4 bytes for the count, 8 per record for index and length, plus the
			// payloads. Example: two cells of 100 and 200 bytes give 4 + 16 + 300 = 320, and the
			// stream starts at 322; the stream grows if more is written.
			int array_size = 4 + memory_streams.Count * 2 * sizeof(int) + memory_streams.Sum(x => x.Value.Length);

			using (MemoryStream fs2 = new MemoryStream(array_size + 2))
			{

				using (BinaryWriter b = new BinaryWriter(fs2))
				{
					//binarywriter is less efficient but more easily readable using c#
					b.Write(memory_streams.Count);

					// The size fields are written under the same version test the reader uses, so
					// both sides agree on the layout.
					if (GameData_World.version_id >= 214)
					{
						b.Write(GameLogic.world.fogofwar.size_x);
						b.Write(GameLogic.world.fogofwar.size_y);
					}

					foreach (var v in memory_streams)
					{
						b.Write(v.Key);
						b.Write(v.Value.Length);
						fs2.Write(v.Value, 0, v.Value.Length);
					}
				}

				// MemoryStream.ToArray still returns the content after the writer has closed the
				// stream.
				return fs2.ToArray();
			}
		}

        /// <summary>
        /// Loads only the player data from a daily save directory, trying the same three file names
        /// and the "_backup" fallback as load_world; a failure of the backup attempt is swallowed
        /// and reported only through the false result.
        /// </summary>
        public static bool load_player(PlayerInfo info, int day, string filename)
        {
            bool success = false;

            string dirname = info.GetMainDirectory();

            string pp = "";

            if (day == -2)
            {
                pp = info.GetDailySaveDirectory(Path.GetFileName(filename));
            }
            else
            {
                pp = info.GetDailySaveDirectory(day);
            }

            var cfile = Path.Combine(pp, "player.bin");
            if (!fileManager.FileExists(cfile))
                cfile = Path.Combine(pp, info.make_player_filename());
            
            if (!(fileManager.FileExists(cfile)))
                cfile = fix_filename_wrong(cfile);
            


            try
            {
                using (Stream fs = fileManager.OpenStreamRead(cfile))
                {
                    load_player_without_rescue(fs);
                }

                success = true;
            }
            catch (Exception e)
            {
                
                MyDebug.WriteLine(e.Message, MyDebug.LogFlags.General);
            }

            if (!success)
            {
                try
                {
                    cfile += "_backup";
                    using (Stream fs = fileManager.OpenStreamRead(cfile))
                    {
                        load_player_without_rescue(fs);
                    }


                    success = true;
                }
                catch
                {
                }
            }

            return success;
        }

        private static string fix_filename_wrong(string filename_player)
        {
            var pp = Path.GetDirectoryName(filename_player);
            
            if (fileManager.DirectoryExists(pp))
            {
                var replacement = fileManager.GetFiles(pp, "*" + Path.GetExtension(filename_player)).FirstOrDefault();

                if (replacement == null)
                    return filename_player;

                if (!string.IsNullOrEmpty(filename_player))
                {
                    filename_player = Path.Combine(pp, replacement);
                }
            }
            return filename_player;
        }

        /// <summary>
        /// Replaces GameLogic's player-side state with the deserialized data. The old variables are
        /// disposed first, missing strings or quests are replaced with empty objects, and the
        /// statistics array is brought to maxPlayers entries with player_index fixed. Options are
        /// applied and the after-load hook called last.
        /// </summary>
        private static void load_player_without_rescue(Stream stream)
        {
            if (GameLogic.variables != null)
            {
                GameLogic.variables.dispose();
            }

            GameData_Player data_player = Marshal.load<GameData_Player>(stream);
            GameLogic.players = data_player.players;
            GameLogic.parties = data_player.parties;
            GameLogic.messages = data_player.messages;
            GameLogic.actors = data_player.actors;

            GameLogic.variables = data_player.variables;
            GameLogic.variables.Subscribe_Action(12, SceneManager.on_var_12_change_refresh_ui);
            // Assigned with =, so the options color-change event points only at the UI refresh
            // handler after a load.
            GameLogic.options.on_ui_color_change = SceneManager.on_var_12_change_refresh_ui;

            GameLogic.switches = data_player.switches;

            if (data_player.strings != null)
                GameLogic.strings = data_player.strings;
            else
                GameLogic.strings = new Game_Strings();

            if (data_player.quests != null)
                GameLogic.quests = data_player.quests;
            else
                GameLogic.quests = new Game_Quests();

            if (data_player.statistics != null)
            {
                GameLogic.statistics = data_player.statistics;

                // Example: a save with 2 statistics and 4 max players keeps entries 0 and 1 and
                // creates new ones for indices 2 and 3 in the loop below; a longer saved array is
                // cut to 4.
                if (GameLogic.statistics.Length != MultiplayerSettings.maxPlayers)
                {
                    var old_statistics = GameLogic.statistics;
                    GameLogic.statistics = new Game_Statistics[MultiplayerSettings.maxPlayers];
                    Array.ConstrainedCopy(old_statistics, 0, GameLogic.statistics, 0, Math.Min(old_statistics.Length, GameLogic.statistics.Length));
                }

                for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
                {
                    if (GameLogic.statistics[i] == null)
                    {
                        GameLogic.statistics[i] = new Game_Statistics(i);
                    }
                    // Set for every entry so the index always matches the array position,
                    // including copied ones.
                    GameLogic.statistics[i].player_index = i;
                }
            }
            else
            {
                GameLogic.statistics = new Game_Statistics[MultiplayerSettings.maxPlayers];

                for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
                {
                    GameLogic.statistics[i] = new Game_Statistics(i);
                }
            }



            // The stream is closed here; the using blocks in the callers dispose it again, which
            // has no further effect on a closed stream.
            stream.Close();
            GameLogic.options.apply();
            GameLogic.on_after_load_player(false);
        }

        /// <summary>
        /// Replaces GameLogic's world-side state with the deserialized data after disposing the old
        /// island. Game_Temp is not replaced here; the callers create a new one after this returns.
        /// </summary>
        private static void load_world_without_rescue(Stream stream)
        {
            if (GameLogic.island != null)
            {
                GameLogic.island.dispose();
            }

            GameData_World data_world = Marshal.load<GameData_World>(stream);
            GameLogic.system = data_world.system;
            GameLogic.timer = data_world.timer;
            GameLogic.world = data_world.world;
            GameLogic.troops = data_world.troops;
            GameLogic.island = data_world.island;
            GameLogic.map = data_world.map;            
            GameLogic.event_scheduler = data_world.event_scheduler;

            stream.Close();
            GameLogic.debug = new Game_DebugInfo();
            GameLogic.on_after_load_world();
        }

        /// <summary>
        /// Clears every blocking window slot and the blocking flag of the message with the same
        /// index, then resets the database items. ElementAtOrDefault returns null for slots beyond
        /// the messages array, so those slots only get cleared.
        /// </summary>
        internal static void setup_all_items()
        {
            for (int i = 0; i < Game_Temp.player_blocking_windows.Count(); i++)
            {
                Game_Temp.player_blocking_windows[i] = null;
                var msg = GameLogic.messages.ElementAtOrDefault(i);
                if (msg != null)
                    msg.blocking_window = false;
            }

            DataBase.setup_all_items();
        }

        /// <summary>
        /// Completes a load or new game. It marks item tracking as changed for every possible
        /// player, applies moves and interpreters queued by IncreasePlayerCount, adds missing
        /// battle managers, re-synchronizes followers after ReducePlayerCount, rebuilds the party
        /// membership switches and, for loaded saves with a system version below 211, queues a
        /// common event for each player.
        /// </summary>
        internal static void perform_final_operations(bool new_game)
        {
            GameLogic.temp.someone_add_remove_item_tracked = true;

            for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
                GameLogic.temp.player_tracking_change(i, true);

            if (character_to_move_after_loading != null)
            {
                foreach (var pending_move in character_to_move_after_loading)
                {
                    var target = pending_move.Item1;
                    var new_pos = pending_move.Item2;

                    float x = new_pos[0];
                    float y = new_pos[1];
                    // A tiny offset is added before truncating, so a float stored as 3.9999998
                    // becomes 4 instead of 3.
                    int z = (int)(new_pos[2] + 0.00001f);
                    int direction = (int)(new_pos[3] + 0.00001f);

                    target.moveto(x, y, z);

                    // Direction 0 means no direction was recorded, as for players placed next to
                    // player 0, so the character keeps its current facing.
                    if (direction != 0)
                    {
                        target.sett_direction(direction);
                    }

                    if (target is Game_Player)
                    {
                        (target as Game_Player).after_dropin();
                    }
                }

                character_to_move_after_loading.Clear();
            }

            // The list is set back to null even when it was empty, so a later call does nothing
            // until IncreasePlayerCount creates a new one.
            character_to_move_after_loading = null;


            foreach (var j in GameLogic.players)
            {
                if (GameLogic.battlemanagers[j.player_index] == null)
                    GameLogic.battlemanagers[j.player_index] = new BattleManager();
            }

            if (interprers_to_add_after_loading != null)
            {
                foreach (var k in interprers_to_add_after_loading)
                {
                    GameLogic.map.interpreters[k] = new Game_Interpreter();
                }

                interprers_to_add_after_loading.Clear();
            }

            interprers_to_add_after_loading = null;

            if (sincronize_players_after_loading == true)
            {
                var p1 = GameLogic.players[0];
                p1.followers.synchronize(p1.x, p1.y, p1.z, p1.direction);
                sincronize_players_after_loading = false;
            }


            var parties = new List<int>();

            foreach (var v in GameLogic.parties)
            {
                parties.AddRange(v.battle_actors);
            }


            // Switches 2 to 5 inclusive are cleared first so an actor that left every party no
            // longer has its switch on.
            for (int i = 2; i < 5 + 1; i++)
            {
                GameLogic.switches[i] = false;
            }

            foreach (var i in parties)
            {
                // Each battle actor switches on the switch one above its id. Example: actors 1 and
                // 4 in the parties turn on switches 2 and 5.
                GameLogic.switches[i + 1] = true;
            }

            if (GameLogic.system.version_id < 211 && !new_game)
			{
				foreach(Game_Player p in GameLogic.players)
				{
					GameLogic.temp.reserve_common_event(p.player_index, 562, 0, -1, -1);
				}
			}
        }

        #endregion

        #region Saved Game Files


        /// <summary>
        /// Deletes a player's saves: the main directory when it exists, otherwise the folder
        /// actually found on disk, for example one whose name begins with an underscore. A cloud
        /// directory delete is committed through the provider when required, and the player list is
        /// rebuilt.
        /// </summary>
        internal static void remove_player(PlayerInfo info)
        {
            if (info == null)
                return;

            fileManager.BeginStorageAccess(StorageAccessRequest.RemovePlayer, true);

            var dirname = info.GetMainDirectory();

            if (fileManager.DirectoryExists(dirname))
            {
                fileManager.DeleteDirectory(dirname);

                if (GameLogic.serviceprovider.cloud_saves_require_commit)
                    GameLogic.serviceprovider.CommitDirectoryToDelete(dirname);
            }
            else if (fileManager.DirectoryExists(info.ActualFolder))
            //Cas ou la le dossier a un _ pour refuser de charger les données éventuelles dans celui ci
            {
                fileManager.DeleteDirectory(info.ActualFolder);
                if (GameLogic.serviceprovider.cloud_saves_require_commit)
                    GameLogic.serviceprovider.CommitDirectoryToDelete(info.ActualFolder);
            }

            update_saved_games();

            fileManager.EndStorageAccess(StorageAccessRequest.RemovePlayer, true);
        }

        /// <summary>
        /// Creates the player's main directory, writes info.bin into it and rebuilds the player
        /// list.
        /// </summary>
        internal static void add_player(PlayerInfo info)
        {
            if (info == null)
                return;

            fileManager.BeginStorageAccess(StorageAccessRequest.BeginNewGame, true);

            var dirname = info.GetMainDirectory();

            MyDebug.WriteLine(dirname, MyDebug.LogFlags.General);

            fileManager.CreateDirectory(dirname);

            fileManager.writeToFile(Path.Combine(dirname, "info.bin"), info);

            update_saved_games();

            fileManager.EndStorageAccess(StorageAccessRequest.BeginNewGame, false);
        }

        internal static void remove_player_slot(PlayerInfo player_names)
        {
            remove_player(player_names);
        }

        /// <summary>
        /// Renames a player. Names already used by any player are rejected. The main directory name
        /// is derived from info.name, so it is computed before and after changing the name; the
        /// directory is renamed, info.bin rewritten in its new place, the player list rebuilt and a
        /// cloud directory move queued.
        /// </summary>
        internal static void rename_player_slot(PlayerInfo info, string final_name)
        {
            if (info == null)
                return;

            if (DataBase.playerInfos.Any(x => x.name == final_name))
            {
                throw new InvalidOperationException(DataBase.system.terms.commands["error_player_already_exists"].name);
            }

            var original_dir = info.GetMainDirectory();

            MyDebug.WriteLine("- Original dir : " + original_dir, MyDebug.LogFlags.General);

            info.name = final_name;
            MyDebug.WriteLine("- info.name : " + info.name, MyDebug.LogFlags.General);
            
            var destination_dir = info.GetMainDirectory();


            MyDebug.WriteLine("- destination_dir : " + destination_dir, MyDebug.LogFlags.General);
            
            fileManager.RenameDirectory(original_dir, destination_dir);

            MyDebug.WriteLine($"- directory exists ori: {fileManager.DirectoryExists(original_dir)}", MyDebug.LogFlags.General);


            MyDebug.WriteLine($"- directory exists dest: {fileManager.DirectoryExists(destination_dir)}", MyDebug.LogFlags.General);

            var info_file = Path.Combine(info.GetMainDirectory(), "info.bin");
            fileManager.writeToFile(info_file, info);

            MyDebug.WriteLine($"- file exists info.bin: {fileManager.FileExists(info_file)}", MyDebug.LogFlags.General);

            update_saved_games();

            foreach (var v in DataBase.playerInfos)
            {
                MyDebug.WriteLine($"- info: {v}", MyDebug.LogFlags.General);
            }

            if (GameLogic.serviceprovider.cloud_saves_require_commit)
                add_cloud_dir_move(original_dir, destination_dir);
        }

        internal static void add_playerworld(PlayerInfo player_names)
        {
            add_player(player_names);
        }

        /// <summary>
        /// Rebuilds DataBase.playerInfos from the directories on disk, after moving legacy files
        /// into directories. list_id follows discovery order. Names already in the old list keep
        /// their old order, and new ones are appended. Example: old order [B, A] and found [A, C,
        /// B] give [B, A, C].
        /// </summary>
        public static void update_saved_games()
        {
            List<PlayerInfo> plr_temp = new List<PlayerInfo>();
            int i = -1;

            RestoreLegacyFiles();

            var dirs = fileManager.GetDirs("*");
            
            MyDebug.WriteLine("? Updating saved games...", MyDebug.LogFlags.General);
            foreach (var current_dir in dirs)
            {
                try
                {
                    MyDebug.WriteLine("? Parsing " + current_dir + "...", MyDebug.LogFlags.General);
                    var result = create_playerinfo_from_dir(current_dir);
                    

                    if (result is PlayerInfo)
                    {
                        PlayerInfo info = result as PlayerInfo;
                        i++;
                        info.list_id = i;
                        info.ActualFolder = current_dir;
                        plr_temp.Add(info);
                        MyDebug.WriteLine($"+ Player directory {current_dir} was correctly parsed and added to PL : {i}", MyDebug.LogFlags.General);
                    }
                    else
                    {
                        // Any result that is not a PlayerInfo is one of the DirectoryError values
                        // returned by create_playerinfo_from_dir.
                        DirectoryError error = (DirectoryError)result;
                        MyDebug.WriteLine($"- Directory {current_dir} was not parsed correctly because {error}", MyDebug.LogFlags.General);
                    }
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine($"-- Directory {current_dir} was not parsed correctly because {e}", MyDebug.LogFlags.General);

                }
            }

            List<PlayerInfo> ld = new List<PlayerInfo>();


            if (DataBase.playerInfos != null)
            {
                foreach (var info in DataBase.playerInfos)
                {
                    var existingpl = plr_temp.FirstOrDefault(x => info.name == x.name);

                    if (existingpl != null)
                    {
                        ld.Add(existingpl);
                        plr_temp.Remove(existingpl);
                    }
                }
            }


            foreach (var info in plr_temp)
            {
                ld.Add(info);
            }

            DataBase.playerInfos = ld.ToArray();
        }

        /// <summary>
        /// Turns a directory into a PlayerInfo or a DirectoryError. Folders starting with "_" are
        /// hidden unless show_hidden_files is on, and are then loaded but flagged deleted. The last
        /// underscore-separated part is the encoded name. A part that fails to decode causes the
        /// directory to be renamed to the path built from the leading parts, and the renamed
        /// directory is parsed again.
        /// </summary>
        static object create_playerinfo_from_dir(string dir)
        {
            var lastFolderName = Path.GetFileName(dir);


            if (lastFolderName.StartsWith("_") && !DebugSettings.show_hidden_files)
            {
                return DirectoryError.DirectoryDeleted;
            }

            // Empty parts are dropped, so a leading underscore does not create an empty first
            // part. Example: "_a_b" splits into [a, b] and "a_b_c" into [a, b, c].
            var name_parts = lastFolderName.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);


            // name_parts[0] is compared to "Save" so the numbered slot directories (Save_01 and so on) are
            // never read as players; "_bak" copies are also skipped.
            if (Path.GetFileName(name_parts[0]) == "Save")
            {
                return DirectoryError.NotSaveDir;
            }

            if (name_parts.Length < 2)
            {
                return DirectoryError.InvalidFormat;
            }

            if (name_parts.Last() == "bak")
            {
                return DirectoryError.NotSaveDir;
            }

            var safe_name = name_parts.LastOrDefault();


            if (string.IsNullOrWhiteSpace(safe_name))
            {
                return DirectoryError.InvalidFormat;
            }

            // Starts as the leading parts joined again, used as the fallback list name when
            // decoding fails; a successful decode below replaces it.
            string unsafename = string.Join("_", name_parts.Take(name_parts.Length - 1));


            try
            {
                unsafename = MakeUnsafeFromSafe(safe_name);
            }
            catch
            {
                MyDebug.WriteLine("? MakeUnsafeFromSafe catch " + unsafename, MyDebug.LogFlags.General);
                string correctfolder = new PlayerInfo() { list_name = unsafename }.GetMainDirectory();
                string newdir = dir.Remove(dir.Length - lastFolderName.Length) + correctfolder;
                fileManager.RenameDirectory(dir, newdir);
                return create_playerinfo_from_dir(newdir);
            }
            MyDebug.WriteLine("? UnsafeFileName is " + unsafename, MyDebug.LogFlags.General);





            PlayerInfo info = null;

            // A missing or unreadable info.bin still produces a PlayerInfo, carrying only the list
            // name.
            if (!(fileManager.tryReadFromFile < PlayerInfo>(Path.Combine(dir, "info.bin"), out info)))
            {
                MyDebug.WriteLine($"! Could not load info.bin {fileManager.last_managed_exception}", MyDebug.LogFlags.General);   
                info = new PlayerInfo() { list_name = unsafename };
            }

            var numberOfSubfolders = fileManager.GetSubfoldersCount(dir, recursive: false);
            var numberOfCompressedFiles = fileManager.GetFiles(dir, "*.zip").Length;

            var numberOfSaveFiles = numberOfSubfolders + numberOfCompressedFiles;

            // A player counts as new when the directory has no subfolders and no zip files.
            info.newPlayer = numberOfSaveFiles == 0;

            // Only reachable for underscore folders when show_hidden_files is on, because they are
            // rejected at the top otherwise.
            if (lastFolderName.StartsWith("_"))
            {
                info.deleted = true;
            }

            return info;
        }

        /// <summary>
        /// Moves legacy root-level saves into per-player directories: for each *.player whose name
        /// decodes, and only when the player's main directory does not exist yet, the player, world
        /// and backup files go into the day -1 subdirectory and the *_support folder's files into
        /// its FOW folder. Names that fail to decode are skipped.
        /// </summary>
        private static void RestoreLegacyFiles()
        {
            var legacyplayerfiles = fileManager.GetFiles(".", "*.player");

            foreach (var legacyplayer in legacyplayerfiles)
            {
                var prevplayerfile = Path.GetFileNameWithoutExtension(legacyplayer);

                string upfile = null;

                try
                {
                    upfile = MakeUnsafeFromSafe(prevplayerfile);
                }
                catch
                {
                    continue;
                }


                var info = new PlayerInfo() { name = upfile };

                var dir = info.GetMainDirectory();

                if (!fileManager.DirectoryExists(dir))
                {
                    fileManager.CreateDirectory(dir);

                    var subdir = info.GetDailySaveDirectory(-1);

                    fileManager.CreateDirectory(subdir);

                    if (fileManager.FileExists(legacyplayer))
                        fileManager.FileMove(legacyplayer, Path.Combine(subdir, legacyplayer));

                    var backupplayer = prevplayerfile + ".player_backup";

                    if (fileManager.FileExists(backupplayer))
                        fileManager.FileMove(backupplayer, Path.Combine(subdir, backupplayer));

                    var worldfile = prevplayerfile + ".world";
                    if (fileManager.FileExists(worldfile))
                        fileManager.FileMove(worldfile, Path.Combine(subdir, worldfile));

                    worldfile = prevplayerfile + ".world_backup";
                    if (fileManager.FileExists(worldfile))
                        fileManager.FileMove(worldfile, Path.Combine(subdir, worldfile));

                    var fowfile = prevplayerfile + "_support";
                    if (fileManager.DirectoryExists(fowfile))
                    {
                        var newfoldername = Path.Combine(subdir, "FOW");
                        fileManager.CreateDirectory(newfoldername);

                        foreach (var fow in fileManager.GetFiles(fowfile, "*.*", false))
                        {
                            fileManager.FileMove(Path.Combine(fowfile, fow), Path.Combine(newfoldername, Path.GetFileName(fow)));
                        }

                        fileManager.DeleteDirectory(fowfile);
                    }

                }
            }
        }


        /// <summary>
        /// Reverses the folder-name encoding: '-' becomes '/', then Base64 is decoded and read as
        /// UTF-8. Invalid input makes Convert.FromBase64String throw a FormatException, which the
        /// callers catch.
        /// </summary>
        private static string MakeUnsafeFromSafe(string safeFileName)
        {
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(safeFileName.Replace('-', '/')));
        }
        /// <summary>
        /// Encodes the world name as Base64 of its UTF-8 bytes, appends ".world" and passes the
        /// result through CoerceValidFileName.
        /// </summary>
        private static string make_world_filename(string world_name)
        {
            var safew = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(world_name));

            return PathHelper.CoerceValidFileName(string.Format("{0}.world", safew), "");
        }

        enum DirectoryError
        {
            None,
            DirectoryDeleted,
            NotSaveDir,
            InvalidFormat
        }

        #endregion

        #region Header Management

        /// <summary>
        /// Updated by Zipload on failure; load_header resets an ExceptionWhileOpeningZip back to
        /// None, so only a FileNotFound outcome survives a failed header read.
        /// </summary>
        public static LoadFileError lastLoadError = LoadFileError.None;

        /// <summary>
        /// Reads a save header. A path with an extension is treated as a zip and any other path as
        /// a directory holding header.header. Every failure yields null.
        /// </summary>
        internal static GameHeader load_header(string dirname)
        {
            if (dirname == null)
                return null;

            if (Path.HasExtension(dirname))
            {
                var gheader = Zipload<GameHeader>(dirname, "header.header");

                if (gheader == null && lastLoadError == LoadFileError.ExceptionWhileOpeningZip)
                {
                    lastLoadError = LoadFileError.None;
                }

                return gheader;
            }
            else
            {
                string filename = Path.Combine(dirname, "header.header");

                if (FileExists(filename))
                {
                    try
                    {
                        using (Stream s = fileManager.OpenStreamRead(filename))
                        {
                            return Marshal.load<GameHeader>(s);
                        }
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Reads the header entry from a zip save. A missing file sets FileNotFound, and a failure
        /// to open or read sets ExceptionWhileOpeningZip; both return default(T). The zip is closed
        /// in the finally block only once it has been opened.
        /// </summary>
        private static T Zipload<T>(string dirname, string v) where T : IBinarizable, new()
        {
            if (!fileManager.FileExists(dirname))
            {

                lastLoadError = LoadFileError.FileNotFound;

                return default(T);
            }
            var zipmanager = ApplicationSettings.GetZipManagerFor(FileUsageContext.Saves);

			var zip = default(object);
			try
			{
				zip = zipmanager.Open(dirname);
			}
			catch(Exception e)
			{
                MyDebug.LogMessage(e.ToString());
				lastLoadError = LoadFileError.ExceptionWhileOpeningZip;
				return default(T);
			}

            try
            {
                using (var s = zipmanager.getFile(zip, "header.header"))
                {
                    var t = Marshal.load<T>(s);

                    return t;
                }
            }
            catch (Exception e)
            {
                MyDebug.LogMessage(e.ToString());
                lastLoadError = LoadFileError.ExceptionWhileOpeningZip;
                return default(T);
            }
            finally
            {
                zipmanager.Close(zip, true);
            }
        }

        /// <summary>
        /// Loads the preview bitmap of a save. A zip path reads the preview.bin entry; a directory
        /// tries preview.png first and then preview.bin. Any read failure, or finding neither file,
        /// returns null.
        /// </summary>
        internal static Bitmap load_characters_preview(string dirname)
		{
			if (Path.HasExtension(dirname))
			{
                var zipmanager = ApplicationSettings.GetZipManagerFor(FileUsageContext.Saves);

                var zip = zipmanager.Open(dirname);
				
				try
				{
					
					using (var s = zipmanager.getFile(zip, "preview.bin"))
					{
						if (s == null)
							return null;
						
						var texture = Texture2D.FromStream(Graphics.Device, s);
						

						return new Bitmap(texture);
					}
				}
				catch (Exception e)
				{
					MyDebug.WriteLine(e.ToString(), MyDebug.LogFlags.General);
					return null;
				}
				finally
				{
					zipmanager.Close(zip, true);
				}
			}
			else
			{
				string filename = Path.Combine(dirname, "preview.png");

				if (FileExists(filename))
				{
					try
					{
						using (Stream s = fileManager.OpenStreamRead(filename))
						{
							return new Bitmap(Texture2D.FromStream(Graphics.Device, s));
						}
					}
					catch
					{
						MyDebug.WriteLine("Could not load header png from " + filename + " in DataManager.load_header_bmp.cs", MyDebug.LogFlags.General);
						return null;
					}
				}

				filename = Path.Combine(dirname, "preview.bin");

				if (FileExists(filename))
				{
					try
					{
						using (Stream s = fileManager.OpenStreamRead(filename))
						{
							var h = new Bitmap(Texture2D.FromStream(Graphics.Device, s));
							// Only this preview.bin bitmap is marked texture_disposable; the other
							// paths return bitmaps without that flag.
							h.texture_disposable = true;
							return h;
						}
					}
					catch
					{
						MyDebug.WriteLine("Could not load header png from " + filename + " in DataManager.load_header_bmp.cs", MyDebug.LogFlags.General);
						return null;
					}
				}

				MyDebug.WriteLine("Could not find any header png to load in DataManager.load_header_bmp.cs", MyDebug.LogFlags.General);
				return null;
			}
		}

        #endregion

        #region Implement Players

        /// <summary>
        /// Adapts a loaded game to the current input count. Quick bar cursors and refresh flags are
        /// reset, players are added or removed, and the interpreter and troop arrays are padded to
        /// PlayerCount. When a single player remains, tracked items ordered by other players move
        /// to a separate list.
        /// </summary>
        public static void refresh_player_count()
        {
            foreach (var p in GameLogic.players)
            {
                p.quick_bar_cursor = 0;
            }

            GameLogic.temp.quick_window_needs_refresh = new bool[InputManager.PlayerCount];

            if (GameLogic.players.Count() < InputManager.PlayerCount)
            {
                IncreasePlayerCount();
            }
            else if (GameLogic.players.Count() > InputManager.PlayerCount)
            {
                ReducePlayerCount();
            }

            if (GameLogic.map.interpreters.Length != InputManager.PlayerCount)
            {
                // Array.Resize keeps existing entries and leaves new slots null, which the loop
                // then fills with fresh interpreters.
                Array.Resize(ref GameLogic.map.interpreters, InputManager.PlayerCount);
                for (int i = 0; i < InputManager.PlayerCount; i++)
                    GameLogic.map.interpreters[i] = GameLogic.map.interpreters[i] ?? new Game_Interpreter();
            }
            if (GameLogic.troops.Length != InputManager.PlayerCount)
            {
                Array.Resize(ref GameLogic.troops, InputManager.PlayerCount);
                for (int i = 0; i < InputManager.PlayerCount; i++)
                    GameLogic.troops[i] = GameLogic.troops[i] ?? new Game_Troop(i);
            }

            if (GameLogic.players.Length == 1)
            {
                foreach (var player in GameLogic.players)
                {
                    if (player.tracked_Items != null)
                    {
                        for (int i = 0; i < player.tracked_Items.Count; i++)
                        {
                            var tracked = player.tracked_Items[i];

                            if (tracked.player_that_order_index != 0)
                            {
                                player.tracked_Items_from_player_that_left_game.Add(tracked);
                                // The index steps back after RemoveAt so the next entry, now
                                // shifted into position i, is not skipped. Example: removing entry
                                // 2 of 5 moves the old entry 3 to index 2, which is checked next.
                                player.tracked_Items.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the players beyond InputManager.PlayerCount. Their battle actors are
        /// redistributed over the remaining parties, their recipes carrying tag 20 and all their
        /// gadgets are dropped as loot at their position, their characters and followers are
        /// disposed, and the per-player arrays are cut to the new count.
        /// </summary>
        private static void ReducePlayerCount()
        {
            var diff = GameLogic.players.Length - InputManager.PlayerCount;

            // Parties are switched to battle formation before actors are moved and back to
            // caterpillar formation at the end.
            foreach (var p in GameLogic.parties)
            {
                if (p.actors.Count > 0)
                {
                    p.switch_to_battle_formation();
                }
            }

            // The players to remove are those whose index is at or above the new count.
            var playersToRemove = GameLogic.players.Skip(InputManager.PlayerCount).ToArray();
            var actorsFromThosePlayers = new List<int>();
            var all_actors_from_this_game = new List<int>();

            foreach (var p in playersToRemove)
            {
                int[] indexes;
                indexes = indexes = p.party.battle_actors.ToArray();
                all_actors_from_this_game.AddRange(indexes);
                actorsFromThosePlayers.AddRange(indexes);
            }

            int[] actors_per_player = new int[InputManager.PlayerCount];


            var followers = playersToRemove.SelectMany(x => x.followers);

            var guess = 0;

            int number_of_actors_this_game = all_actors_from_this_game.Count;

            // Quota per remaining player: its current battle actors plus an even share of the
            // removed ones, with the remainder going to the lowest indices. Example: 3 removed
            // actors, 2 players whose parties hold 2 and 1 give quotas [1 + 2 + 1, 1 + 1] = [4,
            // 2].
            int actors_per_player_legit = number_of_actors_this_game / InputManager.PlayerCount;

            int extra_actors = number_of_actors_this_game % InputManager.PlayerCount;

            for (int i = 0; i < actors_per_player.Length; i++)
            {
                actors_per_player[i] = actors_per_player_legit + GameLogic.parties[i].battle_actors.Count;

                if (i < extra_actors)
                    actors_per_player[i]++;
            }


            // Removed from their old parties first so each actor is in no party when it is added
            // below.
            foreach (var v in actorsFromThosePlayers)
            {
                if (GameLogic.actors[v].party != null)
                    GameLogic.actors[v].party.remove_actor(v);
            }

            while (actorsFromThosePlayers.Count > 0)
            {
                int id = actorsFromThosePlayers[0];
                actorsFromThosePlayers.RemoveAt(0);

                List<int> empty_parties = new List<int>();

                for (int i = 0; i < actors_per_player.Length; i++)
                {
                    if (GameLogic.players[i] == null || GameLogic.players[i].party.battle_actors.Count == 0)
                    {
                        empty_parties.Add(i);
                    }
                }


                int pos = -1;
                // When there are more empty parties than actors still waiting, the actor goes to
                // the first empty party; otherwise its favourite player and slot are used, or else
                // the first player below quota. Example: two empty parties and one actor left
                // after this one means this actor fills an empty party.
                if (empty_parties.Count > actorsFromThosePlayers.Count)
                {
                    guess = empty_parties[0];
                }
                else
                {
                    int fav_player_index = GameLogic.actors[id].find_table_fav_player();


                    if (fav_player_index != -1)
                    {
                        guess = fav_player_index;
                        pos = GameLogic.actors[id].find_table_fav_indexplayer();
                    }
                    else
                    {
                        guess = GameLogic.players.FindIndex(x => x == null || x.party.battle_actors.Count < actors_per_player[x.player_index]);
                    }
                }


                var wanted_folower = followers.FirstOrDefault(x =>
                {
                    var act = x.actor;

                    if (act == null)
                        return false;

                    return act.actor_id == id;
                });


                GameLogic.parties[guess].add_actor(id, pos);
            }

            sincronize_players_after_loading = true;


            // Runs before the arrays are resized, because it reads the departing players' parties
            // and positions.
            for (int i = InputManager.PlayerCount; i < GameLogic.parties.Length; i++)
            {
                var p = GameLogic.parties[i];

                foreach (var r in p.owned_recipes)
                {
                    var recipe = DataBase.items[r];

                    if (recipe.has_tag(20))
                    {
                        var loot = new Game_Loot(GameLogic.players[i].x, GameLogic.players[i].y, GameLogic.players[i].z, GameLogic.implementItem(r), 1);

                        GameLogic.map.enqueue_loot(loot);
                    }
                }

                foreach (var r in p.owned_gadgets)
                {
                    var loot = new Game_Loot(GameLogic.players[i].x, GameLogic.players[i].y, GameLogic.players[i].z, GameLogic.implementItem(r), 1);

                    GameLogic.map.enqueue_loot(loot);
                }
            }


            // Character sprites are disposed only when the map scene is active.
            if (SceneManager.scene is Scene_Map)
            {
                (SceneManager.scene as Scene_Map).spriteset.dispose_characters(playersToRemove);
                (SceneManager.scene as Scene_Map).spriteset.dispose_characters(followers);
            }

            foreach (var p in playersToRemove)
            {
                p.dispose();
            }

            foreach (var p in followers)
            {
                p.dispose();
            }

            if (GameLogic.event_scheduler != null)
            {
                GameLogic.event_scheduler.reduce_player_count(InputManager.PlayerCount);
            }

            if (GameLogic.temp != null)
            {
                GameLogic.temp.reduce_player_count(InputManager.PlayerCount);
            }

            // Truncating the arrays drops the departing players' objects that were disposed above.
            Array.Resize(ref GameLogic.messages, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.troops, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.parties, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.players, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.map.interpreters, InputManager.PlayerCount);

            foreach (var p in GameLogic.parties)
            {
                p.switch_to_caterpillar_formation();
            }
        }

        /// <summary>
        /// Adds players up to InputManager.PlayerCount. Movable actors are taken from existing
        /// parties: all battle actors when the leader's favourite player is another index,
        /// otherwise all but the first. Unused actor ids from 1 upward are added while there are
        /// fewer candidates than new seats. Each new seat gets fresh objects and a queued position
        /// for perform_final_operations.
        /// </summary>
        static void IncreasePlayerCount()
        {
            var previous_player_count = GameLogic.players.Length;
            var diff = InputManager.PlayerCount - previous_player_count;

            foreach (var p in GameLogic.parties)
            {
                if (p.actors.Count > 0)
                {
                    p.switch_to_battle_formation();
                }
            }

            var actorsFromTheseParties = new List<int>();
            var all_actors_from_this_game = new List<int>();

            foreach (var p in GameLogic.players)
            {
                int[] indexes = null;
                var first = p.actor.find_table_fav_player();

                all_actors_from_this_game.AddRange(p.party.battle_actors);
                if (first >= 0 && first != p.player_index)
                {
                    indexes = p.party.battle_actors.ToArray();
                }
                else if (p.party.battle_actors.Count > 1)
                {
                    indexes = p.party.battle_actors.Skip(1).ToArray();
                }
                else
                    continue;

                actorsFromTheseParties.AddRange(indexes);

            }

            int[] actors_per_player = new int[InputManager.PlayerCount];

            var guess = 1;

            // Example: two new seats, no movable actors and actors 1 and 2 already in the game:
            // ids 1 and 2 are skipped, and 3 and 4 are added.
            while (actorsFromTheseParties.Count < diff)
            {
                if (!GameLogic.players.Any(x => x.actor.actor_id == guess) && !all_actors_from_this_game.Contains(guess))
                {
                    actorsFromTheseParties.Add(guess);
                    all_actors_from_this_game.Add(guess);
                }
                guess++;
            }

            var followers = GameLogic.players.SelectMany(x => x.followers);


            Array.Resize(ref GameLogic.messages, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.troops, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.parties, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.players, InputManager.PlayerCount);
            Array.Resize(ref GameLogic.map.interpreters, InputManager.PlayerCount);
            // New lists are started here and are consumed by perform_final_operations after the
            // map is configured.
            character_to_move_after_loading = new List<Tuple<Game_Character, float[]>>();
            interprers_to_add_after_loading = new List<int>();


            guess = 0;

            int number_of_actors_this_game = all_actors_from_this_game.Count;

            // Quota per player: an even share of all actors, with the remainder going to the
            // lowest indices. Example: 4 actors and 3 players give [2, 1, 1].
            int actors_per_player_legit = number_of_actors_this_game / InputManager.PlayerCount;

            int extra_actors = number_of_actors_this_game % InputManager.PlayerCount;

            for (int i = 0; i < actors_per_player.Length; i++)
            {
                actors_per_player[i] = actors_per_player_legit;

                if (i < extra_actors)
                    actors_per_player[i]++;
            }




            foreach (var v in actorsFromTheseParties)
            {
                if (GameLogic.actors[v].party != null)
                    GameLogic.actors[v].party.remove_actor(v);
            }

            while (actorsFromTheseParties.Count > 0)
            {
                int id = actorsFromTheseParties[0];
                actorsFromTheseParties.RemoveAt(0);


                List<int> empty_parties = new List<int>();

                for (int i = 0; i < GameLogic.players.Length; i++)
                {
                    if (GameLogic.players[i] == null || GameLogic.players[i].party.battle_actors.Count == 0)
                    {
                        empty_parties.Add(i);
                    }
                }

                int pos = -1;
                if (empty_parties.Count > actorsFromTheseParties.Count)
                {
                    guess = empty_parties[0];
                }
                else
                {
                    int fav_player_index = GameLogic.actors[id].find_table_fav_player();


                    if (fav_player_index != -1)
                    {
                        guess = fav_player_index;
                        pos = GameLogic.actors[id].find_table_fav_indexplayer();
                    }
                    else
                    {
                        guess = GameLogic.players.FindIndex(x => x == null || x.party.battle_actors.Count < actors_per_player[x.player_index]);
                    }
                }


                var wanted_folower = followers.FirstOrDefault(x =>
                {
                    var act = x.actor;
                    if (act == null)
                        return false;

                    return act.actor_id == id;
                });

                // A null message marks a seat created by Array.Resize above, so the player objects
                // for that index are built here on first use.
                if (GameLogic.messages[guess] == null)
                {
                    GameLogic.messages[guess] = new Game_Message() { player_index = guess };
                    GameLogic.troops[guess] = new Game_Troop(guess);
                    GameLogic.parties[guess] = new Game_Party(guess);
                    GameLogic.parties[guess].switch_to_battle_formation();
                    GameLogic.players[guess] = new Game_Player(guess);
                    if (wanted_folower != null)
                    {
                        // The new player starts where the follower for this actor stood, including
                        // its direction, so the actor seems to step out of the line.
                        character_to_move_after_loading.Add(new Tuple<Game_Character, float[]>(GameLogic.players[guess], new float[] { wanted_folower.x, wanted_folower.y, wanted_folower.z, wanted_folower.direction }));
                    }
                    else
                    {
                        // Without a matching follower the new player starts on player 0's position
                        // with direction 0, which perform_final_operations treats as keeping the
                        // current facing.
                        character_to_move_after_loading.Add(new Tuple<Game_Character, float[]>(GameLogic.players[guess], new float[] { GameLogic.players[0].x, GameLogic.players[0].y, GameLogic.players[0].z, 0 }));
                    }
                    GameLogic.map.interpreters[guess] = new Game_Interpreter();
                    // The index is also queued, so perform_final_operations creates another fresh
                    // interpreter for the slot after loading.
                    interprers_to_add_after_loading.Add(guess);
                }

                GameLogic.parties[guess].add_actor(id, pos);

            }


            // Breaks into the debugger when any party ended up without actors.
            if (GameLogic.parties.Any(x => x.actors.Count == 0))
            {
                System.Diagnostics.Debugger.Break();
            }


            foreach (var p in GameLogic.parties)
            {
                p.switch_to_caterpillar_formation();
            }
        }

        /// <summary>
        /// Exchanges two players across the parallel per-player arrays and rewrites the index
        /// stored in each moved object, so the object at position i always carries index i; the
        /// map, temp data and event scheduler swap their own per-player state.
        /// </summary>
        internal static void swap_players(int index_A, int index_B)
        {
            var party = GameLogic.parties[index_B];
            GameLogic.parties[index_B] = GameLogic.parties[index_A];
            GameLogic.parties[index_A] = party;
            GameLogic.parties[index_B].setup_player(index_B);
            GameLogic.parties[index_A].setup_player(index_A);

            var player = GameLogic.players[index_B];
            GameLogic.players[index_B] = GameLogic.players[index_A];
            GameLogic.players[index_A] = player;
            GameLogic.players[index_B].player_index = index_B;
            GameLogic.players[index_A].player_index = index_A;

            GameLogic.map.swap_players(index_A, index_B);
            GameLogic.temp.swap_players(index_A, index_B);

            var troop = GameLogic.troops[index_B];
            GameLogic.troops[index_B] = GameLogic.troops[index_A];
            GameLogic.troops[index_A] = troop;
            GameLogic.troops[index_B].player_index = index_B;
            GameLogic.troops[index_A].player_index = index_A;

            var message = GameLogic.messages[index_B];
            GameLogic.messages[index_B] = GameLogic.messages[index_A];
            GameLogic.messages[index_A] = message;
            GameLogic.messages[index_B].player_index = index_B;
            GameLogic.messages[index_A].player_index = index_A;

            var battlemanager = GameLogic.battlemanagers[index_B];
            GameLogic.battlemanagers[index_B] = GameLogic.battlemanagers[index_A];
            GameLogic.battlemanagers[index_A] = battlemanager;
            GameLogic.battlemanagers[index_B].set_new_player_index(index_B);
            GameLogic.battlemanagers[index_A].set_new_player_index(index_A);

            GameLogic.event_scheduler.swap_players(index_A, index_B);

            Array.Resize(ref GameLogic.map.interpreters, InputManager.PlayerCount);
        }

        #endregion

        #region make_save_data
        /// <summary>
        /// Gathers references to the live player-side objects; the callers dump the result right
        /// away, so no copies are made.
        /// </summary>
        internal static GameData_Player make_save_player()
        {

            var data_player = new GameData_Player();
                
            data_player.players = GameLogic.players;
            data_player.parties = GameLogic.parties;
            data_player.messages = GameLogic.messages;
            data_player.actors = GameLogic.actors;
            data_player.variables = GameLogic.variables;
            data_player.switches = GameLogic.switches;
            data_player.strings = GameLogic.strings;
            data_player.quests = GameLogic.quests;
            data_player.statistics = GameLogic.statistics;

            return data_player;
        }

        /// <summary>
        /// Gathers references to the live world-side objects for immediate dumping, like
        /// make_save_player.
        /// </summary>
        internal static GameData_World make_save_world()
        {
            var data_world = new GameData_World();

            data_world.system = GameLogic.system;
            data_world.timer = GameLogic.timer;
            data_world.world = GameLogic.world;
            data_world.troops = GameLogic.troops;
            data_world.island = GameLogic.island;
            data_world.map = GameLogic.map;
            data_world.event_scheduler = GameLogic.event_scheduler;

            return data_world;
        }

        /// <summary>
        /// Builds the header shown in save lists: characters of every party, playtime, mode flags
        /// and, for more than one player, the input index controlling each saved character.
        /// Example: player 0 on input 1 with 2 characters and player 1 on input 0 with 1 character
        /// give [1, 1, 0].
        /// </summary>
        internal static GameHeader make_save_header()
        {
            var header = new GameHeader();

            var characters = new RList<SaveFile_Character>();
            List<int> controller_indexes = new List<int>() {  };

            foreach (var player in GameLogic.players)
            {
                if (player != null)
                {
                    var ch = player.party.characters_for_savefile().ToArray();
                    characters.AddRange(ch);
                    var ind = InputManager.player_to_input_index[player.player_index];

                    for (int i = 0; i < ch.Length; i++)
                        controller_indexes.Add(ind);
                }
            }


            header.characters = new RList<SaveFile_Character>(GameLogic.parties.SelectMany(p => p.characters_for_savefile()));
            header.playtime_s = GameLogic.system.playtime_s;
            header.infos = new AdditionalInfos()
            {
                mod1enabled = GameLogic.IsSurvivalMode,
                mod2enabled = GameLogic.IsUnbreakableMode,
                mod3enabled = GameLogic.IsIronNerdMode,
                mod4enabled = GameLogic.IsRandomicityMode,
                demoModeEnabled = GameLogic.IsDemo,
	             mod5enabled = GameLogic.IsClassicMode
            };


            if (GameLogic.players.Length > 1)
            {
                header.infos.player_controlling_actors = controller_indexes.ToArray();
            }
            else
            {
                // A single-player save stores no controller list.
                header.infos.player_controlling_actors = null;
            }

            return header;
        }

        #endregion

        #region MapUtil

        /// <summary>
        /// Rebuilds runtime map state after a load. The island and map are set up, and each player
        /// is refreshed, centred on player 0 and given a new battle manager. Particles are switched
        /// on for creatures, the camera follows the players' bounding box, and vehicles are matched
        /// with their events again. Boat events without a vehicle get switch 1 cleared.
        /// </summary>
        internal static void configure_map_after_loading()
        {
            GameLogic.island.setup(GameLogic.island.island_id);
            GameLogic.map.setup_for_gameplay(GameLogic.map.map_id);

            foreach (var p in GameLogic.players)
            {
                InputManager.sleep(p.player_index);
                p.recache_vehicle();

                p.refresh();
                p.update();
                p.center_on_map(GameLogic.players[0].x, GameLogic.players[0].y);
                
                    
                p.activate_particles();

                foreach (var f in p.followers)
                {
                    if (!f.transparent && f.visible)
                        f.activate_particles();
                }

                p.need_refesh = true;

                GameLogic.battlemanagers[p.player_index] = new BattleManager();
            }

            foreach (var e in GameLogic.map.events.Values)
            {
                if (e.creature)
                {
                    e.activate_particles();
                }
                else
                {
                    e.deactivate_particles();
                }
            }

            // scroll map to new location

            GameLogic.map.players_maxx = float.MinValue;
            // The bounds start at the opposite extremes so the first player sets all four values.
            GameLogic.map.players_maxy = float.MinValue;
            GameLogic.map.players_minx = float.MaxValue;
            GameLogic.map.players_miny = float.MaxValue;

            foreach (var p in GameLogic.players)
            {
                var new_player_x = p.world_x_px / 32f;
                // Pixel positions become tile units by dividing by 32, with the height lifted by z
                // layers. Example: world_x_px 320 gives x 10.
                var new_player_y = (p.world_y_px - p.z * GraphicSettings.tileDepth) / 32f;

                GameLogic.map.players_maxx = MathHelper.Max(new_player_x, GameLogic.map.players_maxx);
                GameLogic.map.players_maxy = MathHelper.Max(new_player_y, GameLogic.map.players_maxy);
                GameLogic.map.players_minx = MathHelper.Min(new_player_x, GameLogic.map.players_minx);
                GameLogic.map.players_miny = MathHelper.Min(new_player_y, GameLogic.map.players_miny);
            }

            float new_x;
            float new_y;
            float new_z;
            
            GameLogic.map.follow_xy(out new_x, out new_y, out new_z, true);

            if (!GameLogic.map.is_editor)
            {
                GameLogic.map.check_chunk_change(new_x, new_y);
            }
            GameLogic.map.refresh_event_changes(true);


            // Iterates a snapshot because vehicles can be removed from the live list inside the
            // loop.
            var vehicles_snapshot = GameLogic.map.vehicles.ToArray();

            for (int i = 0; i < vehicles_snapshot.Length; i++)
            {
                var vehicle = vehicles_snapshot[i];
                // The event is looked up by the absolute id first and then by the signed id.
                // Example: original_event_id -7 tries event 7, then event -7.
                var ev = GameLogic.map.events[Math.Abs(vehicle.original_event_id)];

                if (ev == null)
                {
                    ev = GameLogic.map.events[vehicle.original_event_id];
                }

                if (ev == null)
                {
                    GameLogic.map.vehicles.Remove(vehicle);
                    if (vehicle.original_event != null)
                        vehicle.original_event.linked_to_vehicle = false;

                    foreach (var p in GameLogic.players)
                    {
                        p?.recache_vehicle();
                    }
                }
                else
                {
                    List<int> indexes = new List<int>();

                    // player_index -1 means the occupants are found by vehicle_id; otherwise the
                    // owner and the additional players are listed.
                    if (vehicle.player_index == -1)
                    {
                        indexes.AddRange(GameLogic.players.Where(p => p.vehicle_id == vehicle.id).Select(p => p.player_index));
                    }
                    else
                    {
                        indexes.Add(vehicle.player_index);
                        indexes.AddRange(vehicle.additional_players);
                    }

                    Game_Player player = null;
                    List<Game_Player> extra_player = new List<Game_Player>();

                    foreach (int ind in indexes)
                    {
                        // Only players whose vehicle_id still matches are boarded; the first
                        // becomes the main occupant and the rest ride as extra players.
                        if (GameLogic.players.Length > ind && GameLogic.players[ind] != null && GameLogic.players[ind].vehicle_id == vehicle.id)
                        {
                            if (player == null)
                            {
                                player = GameLogic.players[ind];
                            }
                            else
                            {
                                extra_player.Add(GameLogic.players[ind]);
                            }
                        }
                    }

                    // A vehicle with no candidate occupant at all is removed and its event
                    // unlinked.
                    if (player == null && indexes.Count == 0)
                    {
                        GameLogic.map.vehicles.Remove(vehicle);

                        if (vehicle.original_event != null)
                            vehicle.original_event.linked_to_vehicle = false;

                        foreach (var p in GameLogic.players)
                        {
                            p?.recache_vehicle();
                        }
                    }
                    else
                    {
                        if (ev == null)
                        {
                            MyDebug.BreakOrMessage($"The vehicle {vehicle} has null {ev} during datamanager.configure_map_after_loading");
                        }

                        vehicle.after_setup(ev);
                        // The vehicle takes its event's id, and the occupants' vehicle_id is set
                        // afterwards, so both agree.
                        vehicle.id = ev.id;

                        // Occupants listed on the vehicle but no longer matching it are made to
                        // get off.
                        if (player == null)
                        {
                            foreach (var ind in indexes)
                            {
                                vehicle.get_off(ind);
                            }
                        }
                        else
                        {
                            player.vehicle_id = vehicle.id;
                            player.vehicle = vehicle;
                            vehicle.get_on(player.player_index, true);
                            foreach (var v in extra_player)
                            {
                                v.vehicle_id = vehicle.id;
                                v.vehicle = vehicle;
                                vehicle.get_on(v.player_index, true);
                            }
                        }
                    }
                }
            }

            // Ids of events still backing a vehicle, used to leave switch 1 on for those boats.
            var vehicle_event_ids = GameLogic.map.vehicles.Where(x => x.original_event != null).Select(x => x.original_event.id).ToArray();

            // switch off a and xa vehicles switches if it has no vehicle
            foreach (var e in GameLogic.map.events)
            {
                // The same rule is applied to live map events and to stored event data, so boats
                // on parts of the map not currently loaded are handled too.
                if (PELRILOR.Rpg.DataCache.all_boat_ids.Contains(e.Value.template.id))
                {
                    if (!(vehicle_event_ids.Contains(e.Value.id)) && e.Value.switches != null)
                        e.Value.switches[1] = false;
                }
            }
            foreach (var e in GameLogic.map.gameEventData)
            {
                if (PELRILOR.Rpg.DataCache.all_boat_ids.Contains(e.Value.template_id))
                {
                    if (!(vehicle_event_ids.Contains(e.Key)) && e.Value.switches != null)
                        e.Value.switches[1] = false;
                }
            }
        }
        #endregion

        #region debugging
        /// <summary>
        /// Returns the write time of the slot's header, or a zero timestamp when the header is
        /// missing or its time cannot be read, so unused slots compare as the oldest.
        /// </summary>
        internal static DateTimeOffset savefile_time_stamp(int slot_id)
        {
            string dirname = make_slot_dirname(slot_id);

            if (fileManager.FileExists(Path.Combine(dirname, "header.header")))
            {
                try
                {
                    return fileManager.GetLastWriteTime(Path.Combine(dirname, "header.header"));
                }
                catch
                {
                    return new DateTimeOffset(0, TimeSpan.FromSeconds(0));
                }
            }

            return new DateTimeOffset(0, TimeSpan.FromSeconds(0));
        }

        /// <summary>
        /// Returns the slot index, among savefile_max slots, that GetMax picks by the ticks of each
        /// slot's header timestamp.
        /// </summary>
        internal static int latest_savefile_index
        {
            get
            {
                return PELRILOR.Base.Extensions.Times(savefile_max)
                    .GetMax(i => savefile_time_stamp(i).Ticks);
            }
        }
        #endregion

        #region Additonnal Methods


        private static bool FileExists(string name)
        {
            return fileManager.FileExists(name);
        }

        private static string[] Dirglob(string p)
        {
            return fileManager.GetFiles(".", p);
        }

        /// <summary>
        /// True when the root holds at least one file matching any of the four save patterns.
        /// </summary>
        internal static bool save_file_exists
        {
            get
            {
                return (Dirglob("Save*.rvdata2c").Length +
                    Dirglob("*.player").Length +
                    Dirglob("*.world").Length +
                    Dirglob("*.zip").Length) != 0;
            }
        }

        internal static int savefile_max
        {
            get { return 16; }
        }
        

        #endregion

        #endregion


        #region Autosave

        /// <summary>
        /// Saves the current player's game for the given day into the daily save path, writing
        /// through a "_temp" name. On failure with a background write, it retries once
        /// synchronously. With a background write, true only means serialization succeeded and the
        /// write task started.
        /// </summary>
        internal static bool save_game(bool allow_parallel_thread, int day = -1)
        {
            Performance.TC.tick("Save game");

            string actual_folder = GameLogic.playerInfo.name;
            string dirname = GameLogic.playerInfo.GetMainDirectory();

            string pp = GameLogic.playerInfo.GetDailySaveDirectory(day);
            string pp_temp = pp + "_temp";

            try
            {

                save_game_without_rescue(true, allow_parallel_thread, day, pp, pp_temp);
                MyDebug.WriteLine("+ Save game success, folder path : " + pp, MyDebug.LogFlags.General);
                Performance.TC.tock_console("Save game");

                return true;
            }
            catch (Exception e)
            {
                MyDebug.LogError(LogType.Error, "Generic error while saving", e);

                if (allow_parallel_thread)
                {
                    try
                    {
                        save_game_without_rescue(true, false, day, pp, pp_temp);
                        MyDebug.WriteLine("+ Save game success, folder path : " + pp, MyDebug.LogFlags.General);
                        Performance.TC.tock_console("Save game");
                        return true;
                    }
                    catch (Exception e2)
                    {
                        MyDebug.LogError(LogType.Error, "Generic error while saving", e2);
                    }
                }

                MyDebug.WriteLine("+ Save game failed, folder path : " + pp, MyDebug.LogFlags.General);
                Performance.TC.tock_console("Save game");
                return false;
            }
        }

        /// <summary>
        /// Writes the current player info so the next start can pick it up through
        /// load_restart_file.
        /// </summary>
        public static void create_restart_file()
        {
            fileManager.writeToFile("restart.bin", GameLogic.playerInfo);
        }

        /// <summary>
        /// Same file as create_restart_file, with the save error stored as its integer value.
        /// </summary>
        internal static void create_could_not_save_file(Scene_Map.CannotSaveError autosave_error)
        {
            GameLogic.playerInfo.last_save_error = (int)autosave_error;
            fileManager.writeToFile("restart.bin", GameLogic.playerInfo);
        }

        /// <summary>
        /// Reads restart.bin and deletes it, so the file is consumed by the first read; any error
        /// returns null.
        /// </summary>
        public static PlayerInfo load_restart_file()
        {
            try
            {
                if (fileManager.FileExists("restart.bin"))
                {
                    PlayerInfo info = fileManager.readFromFile<PlayerInfo>("restart.bin");
                    fileManager.DeleteFile("restart.bin");
                    return info;
                }
            }
            catch
            {
            }

            return null;
        }

        #endregion

        #region Editor

        /// <summary>
        /// Order matters: items and players are set up before the world, and the starting point
        /// needs both the world and the players.
        /// </summary>
        internal static void setup_new_game(int overridden_bookmark_id = -1)
        {
            setup_all_items();
            setup_new_players();
            setup_new_world();
            

            ApplyStartingPoint(overridden_bookmark_id);
        }

        /// <summary>
        /// Resets the water settings before creating the world objects, then runs the new-game
        /// hook.
        /// </summary>
        public static void setup_new_world()
        {
            Rpg.WaterSettings.water_z = 3;
            Rpg.WaterSettings.water_shore = Rpg.WaterSettings.std_water_shore;
            Rpg.WaterSettings.float_water_z = 3.5f;
            create_world_objects();


            GameLogic.on_after_new_game_newgame();
        }

        

        /// <summary>
        /// Chooses the start bookmark and places the players there. With start_island_id above 1
        /// and no override, the first bookmark on that island with an event is used; otherwise the
        /// override or start_bookmark_id indexes make_bookmarks. A randomized island set can
        /// redirect to another island.
        /// </summary>
        public static void ApplyStartingPoint(int overridden_bookmark_id)
        {
            foreach (var p in GameLogic.players)
            {
                GameLogic.battlemanagers[p.player_index] = new BattleManager();
            }

            var optional_bookmarks = DataBase.world.make_bookmarks();

            Bookmark bookmark = null;

            if (DataBase.system.start_island_id > 1 && overridden_bookmark_id < 0)
            {
                // fetch starting point of main island

                bookmark = DataBase.world.islands[DataBase.system.start_island_id].bookmarks.FirstOrDefault(x => x.island_id == DataBase.system.start_island_id && x.event_id != 0);
            }
            else
            {
                var v = overridden_bookmark_id >= 0 ? overridden_bookmark_id : DataBase.system.start_bookmark_id;
                bookmark = optional_bookmarks[v];
            }

            int alt_island_id = 0;

            // Example: when island 3 is randomized to island 7, the bookmark becomes the first one
            // on island 7 with a non-zero event_id.
            if (GameLogic.world.randomized_island_sets.TryGetValue(bookmark.island_id, out alt_island_id))
            {
                bookmark = optional_bookmarks.Where(x => x.island_id == alt_island_id).Where(x => x.event_id != 0).FirstOrDefault();
            }


            GameLogic.island.setup(bookmark.island_id);
            GameLogic.map.setup_for_gameplay(bookmark.map_id);
            DataBase.island_set = DataBase.world.islands[bookmark.island_id].island_set;

            GraphicMapHelper.savePass();

            foreach (var p in GameLogic.players)
            {


                // Up to four players are spread two tiles apart. Example: bookmark (10, 10) puts
                // players at (10,10), (12,10), (10,12) and (8,10); higher indices are not moved.
                switch (p.player_index)
                {
                    case 0:
                        p.moveto(bookmark.x, bookmark.y, bookmark.z);
                        break;
                    case 1:
                        p.moveto(bookmark.x + 2, bookmark.y, bookmark.z);
                        break;
                    case 2:
                        p.moveto(bookmark.x, bookmark.y + 2, bookmark.z);
                        break;
                    case 3:
                        p.moveto(bookmark.x - 2, bookmark.y, bookmark.z);
                        break;
                }
                p.refresh();

            }


            // A bookmark with an event makes that event the respawn point; otherwise the first map
            // event whose template carries the bookmark tag is used.
            if (bookmark.event_id > 0)
            {// Any event will do, just want to fade in
                GameLogic.temp.fadout_on_new_map_scene = true;
                GameLogic.world.record_respawn_point(bookmark.event_id);
            }
            else
            {
                var respawn_event = GameLogic.map.events.FirstOrDefault(x => x.Value.template.tags.Contains(DataBase.system.bookmark_tag_id)).Key;
                GameLogic.world.record_respawn_point(respawn_event);
            }


            GraphicSettings.draw_frame_count = 0;
        }

        /// <summary>
        /// Creates the per-player objects for a new game, runs the before-new-game hook, then gives
        /// each party its starting members by index.
        /// </summary>
        public static void setup_new_players()
        {
            create_player_objects(for_edit: false);
            GameLogic.on_before_new_game_newgame();


            for (int i = 0; i < GameLogic.parties.Length; i++)
            {
                GameLogic.parties[i].setup_starting_members(i);
            }
        }

        /// <summary>
        /// Opens the editor at the position stored in Preferences.bin, or at the defaults of a new
        /// EditorPreferences when the file cannot be read.
        /// </summary>
        internal static void setup_new_editor()
        {
            if (!(fileManager.tryReadFromFile < EditorPreferences>("Preferences.bin", out GameLogic.editor_preferences)))
                GameLogic.editor_preferences = new EditorPreferences();
            
            setup_new_editor(GameLogic.editor_preferences.edit_island_id, GameLogic.editor_preferences.edit_map_id, GameLogic.editor_preferences.edit_map_x, GameLogic.editor_preferences.edit_map_y);
        }

        /// <summary>
        /// Prepares the editor: removes Space from command C, builds world and creative player
        /// objects, installs a creative map, adds the first party member and opens the requested
        /// island and map. Any failure there falls back to island 1, map 10, centred. The island
        /// set is switched when it differs.
        /// </summary>
        internal static void setup_new_editor(int edit_island_id, int edit_map_id, int edit_map_x, int edit_map_y)
        {
            var c = InputManager.input_mapping[Command.C];
            c.keys.Remove(Keys.Space);

            create_world_objects();
            create_player_objects(for_edit: true);
            DataBase.load_dictionary(0, false);

            GameLogic.map = new Game_CreativeMap();

            GameLogic.parties[0].add_actor(DataBase.system.party_members.FirstOrDefault(), -1);


            try
            {
                GameLogic.island.setup(edit_island_id);
                GameLogic.map.setup_for_edit(edit_map_id);
                GameLogic.map.set_display_pos(edit_map_x, edit_map_y);
            }
            catch
            {
                GameLogic.island.setup(1);
                GameLogic.map.setup_for_edit(10);
                GameLogic.map.set_display_pos(GameLogic.map.width / 2, GameLogic.map.height / 2);
            }

            var database_island_set_target = DataBase.world.islands[GameLogic.island.island_id].island_set;
            if (DataBase.island_set != database_island_set_target)
            {
                GameLogic.set_island_set(database_island_set_target);
                GameLogic.world.refresh_active_islands();
            }

            GameLogic.players[0].refresh();
            
            GraphicSettings.draw_frame_count = 0;
        }

        internal static void on_close_editor()
        {
            // prefs saved
            fileManager.writeToFile("Preferences.bin", GameLogic.editor_preferences);
        }

        /// <summary>
        /// Builds editor-mode objects for database editing and loads the editor preferences without
        /// opening a map.
        /// </summary>
        internal static void setup_new_database()
        {
            create_world_objects();
            create_player_objects(for_edit: true);
            DataBase.load_dictionary(0, false);
            
            if (!(fileManager.tryReadFromFile<EditorPreferences>("Preferences.bin", out GameLogic.editor_preferences)))
                GameLogic.editor_preferences = new EditorPreferences();
            
        }
        #endregion

        #region Bitmap Utils
        /// <summary>
        /// Marks the game map as refreshing and renders an island preview. immediate runs the
        /// procedure to its end right away; otherwise it is handed to ProcedureManager. The flag is
        /// cleared only when the procedure reaches its end.
        /// </summary>
        public static void create_island_preview(Island island, RenderTarget2D preview_rt, int map_id, bool immediate)
        {
            GameLogic.temp.is_refreshing_game_map = true;

            
            

            if (immediate)
            {
                var ev = create_island_preview_procedure(island, preview_rt, map_id);

                while (ev.MoveNext()) ;
            }
            else
            {
                ProcedureManager.EnqueueProcedure(create_island_preview_procedure(island, preview_rt, map_id));
            }
        }

        /// <summary>
        /// Renders a map preview one column at a time. The target is filled with the background
        /// colour first, then each pixel samples the map at scaled coordinates and draws the tile
        /// at the topmost land height, shaded by height, with water overlays. The batch is closed
        /// and the target unbound at every yield, and a map loaded only for this preview is
        /// disposed at the end.
        /// </summary>
        public static IEnumerator<int> create_island_preview_procedure(Island island, RenderTarget2D preview_rt, int map_id)
        {
            if (Graphics.mono == null || Graphics.mono.IsDisposed)
            {
                throw new InvalidOperationException();
            }
            // A target smaller than four pixels in area is refused. Example: 1x3 fails, 2x2
            // passes.
            if (preview_rt == null || preview_rt.IsDisposed || preview_rt.Width * preview_rt.Height < 4)
            {
                throw new InvalidOperationException();
            }

            int width = preview_rt.Width;
            int height = preview_rt.Height;

            Graphics.SetRenderTarget(preview_rt);


            // Checked before setup_map, so the procedure knows whether the map was already loaded
            // and must survive the preview.
            bool is_cached = island.loaded_maps.Any(x => x.id == map_id);
            Map mapdata = island.setup_map(map_id);

            // If the map is already cached, we won't have to use dispose the map as it will be needed later.


            float scale_x = (float)mapdata.width / (float)preview_rt.Width;
            // Scales are map tiles per preview pixel. Example: a 256-wide map on a 128-wide target
            // gives scale 2, so pixel x 10 samples tile 20.
            float scale_y = (float)mapdata.height / (float)preview_rt.Height;

            Graphics.SpriteBatch.Begin();

            var color_clouds = DataBase.biomes[1].Color;
            // A map without water gets a black background instead of the biome 1 colour.
            if (!mapdata.has_water)
                color_clouds = new float[3];

            var argb = new Color(color_clouds[0], color_clouds[1], color_clouds[2], 1);
            

            Graphics.SpriteBatch.Draw(Graphics.mono, new Rectangle(0, 0, width, height), argb);
            Graphics.SpriteBatch.End();
            Graphics.SetRenderTarget(null);
            // The first yield comes after the background fill, before any tile is drawn.
            yield return 0;

            var color_water = DataBase.biomes[13].Color;
            argb = new Color(color_water[0], color_water[1], color_water[2], 1);
            Color watercolor = new Color(DataBase.biomes[1].Color[0], DataBase.biomes[1].Color[1], DataBase.biomes[1].Color[2], 255);

            bool drawing = false;

            for (int x = 0; x < preview_rt.Width; x++)
            {
                if (!drawing)
                {
                    Graphics.SetRenderTarget(preview_rt);
                    Graphics.SpriteBatch.Begin();
                    drawing = true;
                }

                for (int y = 0; y < preview_rt.Height; y++)
                {
                    int realx = (int)(x * scale_x);
                    int realy = (int)(y * scale_y);


                    // Finds the topmost land layer at the sampled position, searching from two
                    // layers below the map depth.
                    int z = mapdata.calc_land_height(realx, realy, mapdata.depth - 2);

                    uint tile;

                    if (mapdata.tiles.TryGetValue(realx, realy, z, out tile))
                    {
                        if (z > Rpg.WaterSettings.water_z)
                        {
                            Graphics.SpriteBatch.Draw(Graphics.mono, new Rectangle(x, y, 1, 1), Color.Black);
                        }


                        uint[] autocarpets_tile;
                        mapdata.carpet_autotile.TryGetValue(realx, realy, z, out autocarpets_tile);


                        // Each group of 48 tile values maps to one DataBase.tiles entry. Example:
                        // tile 100 uses entry 2.
                        var mi = DataBase.tiles[(int)(tile / 48)];

                        if (autocarpets_tile != null)
                        {
                            // The last non-zero carpet layer replaces the base tile; if it maps to
                            // entry 0, the pixel is skipped and gets no water overlay.
                            var q = autocarpets_tile.LastOrDefault(xxx => xxx != 0);

                            if (q != 0)
                            {
                                mi = DataBase.tiles[(int)(q / 48)];

                                if (mi.id == 0)
                                    continue;
                            }
                        }

                        if (mi.id != 0)
                        {
                            var bit_source_rect = mi.make_source_rect();

                            // Autotiles use the 32x32 square one tile to the right of their source
                            // rectangle.
                            if (mi.autotile)
                            {
                                bit_source_rect.X += 32;
                                bit_source_rect.Width = 32;
                                bit_source_rect.Height = 32;
                            }

                            if (!string.IsNullOrWhiteSpace(mi.bitmap_name))
                            {
                                var tileset_bitmap = GraphicCache.tileset(mi.bitmap_name);

                                if (GraphicCache.IsMissing(tileset_bitmap) || tileset_bitmap.disposed)
                                {
                                    throw new InvalidOperationException("Bitmap " + mi.bitmap_name + " not found");
                                }
                                else
                                {

                                    // Land above water is brightened or darkened by 2.5 percent
                                    // per layer from the water level. Example: 4 layers above
                                    // gives brightness 1 - 4 * 0.025 = 0.9.
                                    if (z > Rpg.WaterSettings.water_z || ( !mapdata.has_water))
                                    {

                                        Graphics.SpriteBatch.Draw(
                                            tileset_bitmap,
                                            new Rectangle(x, y, 1, 1),
                                            bit_source_rect,
                                            new Color(Vector4.One * (1 - (z - Rpg.WaterSettings.water_z) * 0.025f))
                                        );
                                    }
                                    else
                                    {
                                        Graphics.SpriteBatch.Draw(
                                            tileset_bitmap,
                                            new Rectangle(x, y, 1, 1),
                                            bit_source_rect,
                                            Color.White
                                            );
                                    }
                                    
									if (mapdata.has_water)
									{
										if (z < Rpg.WaterSettings.water_z)
										{

											// Below the water line the water colour gets weaker
											// the deeper the tile lies: z 0 gives 0.8 and z 2
											// gives 0.4.
											Graphics.SpriteBatch.Draw(
												Graphics.mono,
												new Rectangle(x, y, 1, 1),
												new Color(watercolor.ToVector4() * (1 - (z + 1) * 0.2f))
											);

										}
										else if (z == Rpg.WaterSettings.water_z)
										{
											// At the water level, surface level 1 adds a grey
											// overlay and higher levels a faint water tint.
											int surface_level = mapdata.watermap.surfacelevel_get(realx, realy, z, z);

											if (surface_level == 1)
											{
												Graphics.SpriteBatch.Draw(
													Graphics.mono,
													new Rectangle(x, y, 1, 1),
													new Color(Vector4.One * 0.30f)
												);
											}
											else if (surface_level > 1)
											{
												Graphics.SpriteBatch.Draw(
												Graphics.mono,
												new Rectangle(x, y, 1, 1),
												new Color(watercolor.ToVector4() * 0.3f)
											);
											}
										}
									}
								}
							}
                        }
                    }
                    else
                    {
						// Pixels with no tile at all show the water colour when the map has water
						// and keep the background otherwise.
						if (mapdata.has_water)
						{
							Graphics.SpriteBatch.Draw(
							Graphics.mono,
							new Rectangle(x, y, 1, 1),
							watercolor
							);
						}
                    }
                }

                // The batch is closed and the column index yielded after columns 0, 16, 32 and so
                // on; the next column opens a new batch.
                if (x % 16 == 0 & drawing)
                {
                    Graphics.SpriteBatch.End();
                    Graphics.SetRenderTarget(null);

                    drawing = false;

                    yield return x;
                }
            }

			// Closes the last batch when the width is not one past a multiple of 16.
			if (drawing)
            {
                Graphics.SpriteBatch.End();
                Graphics.SetRenderTarget(null);

                drawing = false;
            }


            // The map is disposed and removed from the island only when this procedure loaded it.
            if (!is_cached)
            {
                mapdata.dispose();
                if (island.loaded_maps.Contains(mapdata))
                {
                    island.loaded_maps.Remove(mapdata);
                }
            }

            GameLogic.temp.is_refreshing_game_map = false;
        }

        #endregion

        /// <summary>
        /// Writes a synchronous quicksave zip named "ErrorReport" in the player's main directory.
        /// Final and temporary names are equal, so no backups are rotated, and cloud saving is off.
        /// Returns the zip path, or null when saving throws.
        /// </summary>
        internal static string save_game_for_error_report()
        {
            string dirname = Path.Combine(GameLogic.playerInfo.GetMainDirectory(), "ErrorReport");

            try
            {
                save_game_without_rescue(false, false, -1, dirname, dirname,true);
            }
            catch
            {
                return null;
            }

            return dirname + ".zip";
        }

		/// <summary>
		/// Keeps the three most recently written log files in "Logs" and deletes the rest; any
		/// error is ignored. Example: five logs lead to the two oldest being deleted.
		/// </summary>
		internal static void cleanup_disk_space()
		{
            try
            {
				var logfiles = fileManager.GetFiles("Logs", "*.txt", false);

                var sorted = new SortedList<DateTimeOffset, string>();
                foreach (var log in logfiles)
                {
                    var timestamp = fileManager.GetLastWriteTime(Path.Combine("Logs", log));
                    sorted[timestamp] = log;
                }

                foreach (var log in sorted.Reverse().Skip(3))
                {
                    fileManager.DeleteFile(Path.Combine("Logs", log.Value));
                }
            }
            catch
            {

            }
        }

    }
}
