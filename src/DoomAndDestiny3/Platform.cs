/*
 * Sets up where the game reads and writes files, and runs per-frame platform chores: the save file
 * manager, window resolution hotkeys, and a queue of cloud save operations. Initialize registers
 * file managers for four usage contexts: database and content from the title container, saves in
 * the per-user data folder, and application output in the current directory. Update then drives a
 * small state machine over DataManager.files_to_send. It sends one operation at a time through
 * send_saves_to_cloud_async, whose outcome comes back through static success and failure flags.
 * Initialize must run before Update, which throws while the saves manager is still null.
 */
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Scene;
using PELRILOR.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DoomAndDestiny3
{
    static class Platform
    {
        #region members

        /// <summary>
        /// Set by send_saves_to_cloud_async when its await finishes or throws, and read and cleared
        /// by Update. saving_to_cloud marks an operation in flight, so nothing new is dequeued
        /// until one of the two flags appears.
        /// </summary>
        static bool saving_to_cloud_failed = false;
        static bool saving_to_cloud_success = false;
        static bool saving_to_cloud = false;
        /// <summary>
        /// Windowed size that F6 switches back to from 1280x720.
        /// </summary>
        const int natural_width = 960;
        const int natural_height = 540;
        static GraphicsDeviceManager graphics;
        static Game game;
        /// <summary>
        /// Number of update_change_resolution calls to skip before hotkeys are read again; F6 sets
        /// it to 60, Alt+Enter does not.
        /// </summary>
        public static int timeout = 0;
        static FileManager _savesFileManager;
        /// <summary>
        /// Operation taken off the queue and being sent; null while idle.
        /// </summary>
        static DataManager.CloudFileToSend cloud_op_in_progress = null;
        /// <summary>
        /// Update calls to skip before the cloud queue advances: 60 after a failure, 5 after a
        /// success.
        /// </summary>
        static int saving_to_cloud_wait = 0;

        #endregion
        #region methods

        /// <summary>
        /// Registers the saves manager built by Initialize again and hands it to DataManager;
        /// called before Initialize it would register null.
        /// </summary>
        public static void InitializeSaveManager()
        {
            ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, _savesFileManager);
            DataManager.fileManager = _savesFileManager;
        }
        public static void Initialize(string gameName, GraphicsDeviceManager grap_manager, Game xna_game)
        {
            graphics = grap_manager;
            game = xna_game;


            FileManager dataManager = new FileManager_TitleContainer("DataBase");
            ApplicationSettings.SetFileManagerFor(FileUsageContext.DataBase, dataManager);

            FileManager contentFolder = new FileManager_TitleContainer("Content");
            ApplicationSettings.SetFileManagerFor(FileUsageContext.Content, contentFolder);

            _savesFileManager = new FileManager_StorageFolder(SystemPaths.UserDataFolder(gameName, false), true);
            ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, _savesFileManager);

            FileManager logsCacheFolder = new FileManager_StorageFolder(".");
            ApplicationSettings.SetFileManagerFor(FileUsageContext.ApplicationOutput, logsCacheFolder);


        }

        /// <summary>
        /// Per call, in this order: create the logger if missing, update the saves manager, handle
        /// resolution hotkeys, then advance the cloud queue by at most one step.
        /// </summary>
        public static void Update()
        {
            // this may happen the first time Update is called
            if (DataManagerProxy.logger == null)
            {
                DataManagerProxy.logger = new DebugLogReceiver();
            }

            if (_savesFileManager == null)
                throw new NullReferenceException("_savesFileManager");

            _savesFileManager.Update();
            update_change_resolution();
            // The queue is processed only while this flag is set, and the flag is cleared below
            // once the queue is empty.
            if (DataManager.cloud_operations_running)
            {
                if (DataManager.files_to_send == null)
                    throw new NullReferenceException("files_to_send2");

                if (saving_to_cloud_wait > 0)
                {
                    saving_to_cloud_wait--;
                    return;
                }


                //if it's currently saving
                if (saving_to_cloud)
                {
                    // A failed operation is handled on the next Update after its task sets the
                    // flag; the send runs asynchronously and does not block the frame.
                    if (saving_to_cloud_failed)
                    {
                        if (cloud_op_in_progress == null)
                            throw new NullReferenceException("cloud_op_in_progress");


                        // Retries counts re-queues, so an operation is attempted at most four
                        // times. Failures at Retries 0, 1 and 2 re-queue it; the failure at
                        // Retries 3 cancels it.
                        if (cloud_op_in_progress.Retries < 3)
                        {
                            if (DataManager.files_to_send == null)
                                throw new NullReferenceException("files_to_send1");

                            //this checks if the cloud operation in progress can be rescheduled.
                            // If currently there are save ops on the same file, we can't reschedule it, because 
                            // Of how sync works. (we have to destroy the current op regardless, since it just failed
                            if (!DataManager.files_to_send.Any(x => DataManager.conflicting_data(x, cloud_op_in_progress)))
                            {
                                DataManagerProxy.logger.LogMessage("[Failed] Rescheduling cloud operation: " + cloud_op_in_progress.ToString());
                                // Appended at the back, so the other pending operations run before
                                // the retry.
                                DataManager.files_to_send.Add(cloud_op_in_progress);
                                cloud_op_in_progress.Retries += 1;
                            }
                            else
                            {
                                DataManagerProxy.logger.LogMessage("[Failed, Conflicting Operation found] Cloud operation cancelled: " + cloud_op_in_progress.ToString());
                            }
                        }
                        else
                        {
                            DataManagerProxy.logger.LogMessage("[Failed,Too Many Retries] Cloud operation cancelled: " + cloud_op_in_progress.ToString());
                        }

                        // State is cleared whatever branch ran above, and the 60-call pause spaces
                        // out the next attempt.
                        cloud_op_in_progress = null;
                        saving_to_cloud_success = false;
                        saving_to_cloud_failed = false;
                        saving_to_cloud = false;
                        saving_to_cloud_wait = 60;
                    }
                    else if (saving_to_cloud_success)
                    {
                        DataManagerProxy.logger.LogMessage("[Success] Cloud operation: " + cloud_op_in_progress.ToString());
                        cloud_op_in_progress = null;
                        saving_to_cloud_success = false;
                        saving_to_cloud_failed = false;
                        saving_to_cloud = false;
                        saving_to_cloud_wait = 5;
                    }
                }
                else
                {
                    if (DataManager.files_to_send.Count > 0)
                    {
                        cloud_op_in_progress = DataManager.files_to_send[0];
                        DataManager.files_to_send.RemoveAt(0);

                        // A null entry is dropped without starting a send; saving_to_cloud stays
                        // false, so the next Update dequeues again.
                        if (cloud_op_in_progress != null)
                        {
                            saving_to_cloud = true;
                            // Update learns the outcome only from the flags; the continuation just
                            // logs the message if the task itself faults, or "Generic Error" when
                            // there is none.
                            send_saves_to_cloud_async().ContinueWith(x =>
                            {
                                GameLogic.serviceprovider.logger.WriteLine(x?.Exception?.Message ?? "Generic Error");
                            }, TaskContinuationOptions.OnlyOnFaulted);
                        }
                    }
                    else
                    {
                        DataManager.cloud_operations_running = false;
                    }
                }
            }

        }

        /// <summary>
        /// Alt+Enter toggles fullscreen. F6 switches size: any width other than 1280 becomes
        /// 1280x720, and 1280 returns to 960x540. For example, 1920 goes to 1280x720.
        /// </summary>
        static void update_change_resolution()
        {
            if (timeout > 0)
            {
                timeout--;
            }
            else
            {
                if (InputManager.keyClick(Keys.Enter) && InputManager.keyPress(Keys.LeftAlt))
                {
                    ToggleFullScreen();
                }
                else if (InputManager.trigger(0, Command.F6, true))
                {
                    timeout = 60;
                    int w = natural_width;
                    int h = natural_height;

                    if (graphics.PreferredBackBufferWidth != 1280)
                    {
                        w = 1280;
                        h = 720;
                    }

                    apply_new_size(w, h);
                }

            }

        }

        /// <summary>
        /// Performs the queued operation's service call. An operation and subject pair with no
        /// matching case makes no call but is still reported as a success.
        /// </summary>
        static async Task<Exception> send_saves_to_cloud_async()
        {
            Exception error = null;
            if (cloud_op_in_progress == null)
                return error;

            try
            {
                switch (cloud_op_in_progress.operation)
                {
                    case DataManager.CloudFileToSend.Operation.update:
                        await GameLogic.serviceprovider.CommitDataToSave(
                            cloud_op_in_progress.filename
                        , cloud_op_in_progress.bytes
                        , cloud_op_in_progress.game_ticks
                        , 0); // the queued operation carries no progress value
                        break;
                    case DataManager.CloudFileToSend.Operation.move:
                        switch (cloud_op_in_progress.subject)
                        {
                            case DataManager.CloudFileToSend.Subject.directory:
                                await GameLogic.serviceprovider.CommitDirectoryMove(
                                     cloud_op_in_progress.original_name
                                     , cloud_op_in_progress.filename
                                );
                                break;
                        }
                        break;
                    case DataManager.CloudFileToSend.Operation.delete:
                        switch (cloud_op_in_progress.subject)
                        {
                            case DataManager.CloudFileToSend.Subject.file:
                                await GameLogic.serviceprovider.CommitDataToDelete(cloud_op_in_progress.filename);
                                break;
                            case DataManager.CloudFileToSend.Subject.directory:
                                await GameLogic.serviceprovider.CommitDirectoryToDelete(cloud_op_in_progress.filename);
                                break;
                        }
                        break;
                }
                // Reached only after the awaited call completes; any exception skips it and sets
                // the failure flag instead.
                saving_to_cloud_success = true;
            }
            catch (Exception e)
            {
                error = e;
                saving_to_cloud_failed = true;
            }

            return error;
        }
        /// <summary>
        /// Toggles fullscreen only when the state differs, and applies the size only when the
        /// target is windowed.
        /// </summary>
        static void resize(bool fullscreen, int w, int h)
        {
            if (graphics.IsFullScreen != fullscreen)
            {
                ToggleFullScreen();
            }

            if (!fullscreen)
            {
                apply_new_size(w, h);
            }
        }

        /// <summary>
        /// Sets the preferred back buffer and applies it at once, then calls InputManager.sleep(0,
        /// 60).
        /// </summary>
        static void apply_new_size(int w, int h)
        {
            graphics.PreferredBackBufferWidth = w;
            graphics.PreferredBackBufferHeight = h;
            graphics.ApplyChanges();
            InputManager.sleep(0, 60);
        }

        static void ToggleFullScreen()
        {
            if (graphics.IsFullScreen)
            {
                graphics.IsFullScreen = false;
                graphics.ApplyChanges();

            }
            else
            {
                graphics.IsFullScreen = true;
                graphics.ApplyChanges();
            }
        }
        #endregion
    }
}
