/*
 * Writes the session log and exception files under Logs and mails crash reports. The three
 * unhandled-exception handlers all go to WriteLog. WriteLog writes the exception chain to a file
 * with WriteException, builds a subject and body from the game state, and sends them through
 * ErrorReportManager.email_send with the crash attachments. WriteSessionLog dumps
 * InsightsPool.logged_messages to one file per session, named after the UTC time the class was
 * first used.
 */
namespace PELRILOR.Scene
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using DoomAndDestiny3;
    using PELRILOR.Base;
    using PELRILOR.Game;
    using PELRILOR.Storage;
    using Microsoft.Xna.Framework.Audio;
    using static PELRILOR.Base.InsightsPool;

    public static class Insights
    {
        /// <summary>
        /// UTC time of the class's first use. It names the session log, so every WriteSessionLog
        /// call in one session rewrites the same file.
        /// </summary>
        private static DateTime session_start_time = DateTime.UtcNow;
        public static String devicename = "undefined";
        /// <summary>
        /// Any exception from Devices.GetDeviceName is swallowed, leaving devicename at
        /// "undefined"; the value appears in report subjects and bodies.
        /// </summary>
        static Insights()
        {
            try { devicename = Devices.GetDeviceName(); } catch {}
        }

        public static void Init()
        {
        }

        internal static void Update()
        {
        }

        internal static void PostResume(DND_Activity dND_Activity)
        {
        }

        public static void WriteSessionLog()
        {
            var messages = logged_messages;
            if (messages.Count() == 0)
            {
                return;
            }

            var originTime = session_start_time;
            // Zero-padded stamp of year, month, day, an underscore, then hour, minute and second.
            // For example, month 7, day 4 at 9:05:03 ends in "0704_090503", and the file becomes
            // Logs/<stamp>.txt.
            var initTimeFileNameString = string.Format("{0}{1:00}{2:00}_{3:00}{4:00}{5:00}", originTime.Year, originTime.Month, originTime.Day, originTime.Hour, originTime.Minute, originTime.Second);
            var exceptionLogFilePath = 
                "Logs"+   string.Format("/{0}.txt", initTimeFileNameString);
            var fm = DataManager.fileManager;
            if (fm == null)
            {
                return;
            }

            if (fm.FileExists(exceptionLogFilePath))
            {
                fm.DeleteFile(exceptionLogFilePath);
            }

            // If writing with time stamps fails, the log is written again with " -- " in place of
            // each time.
            try
            {
                fm.WriteAllText(exceptionLogFilePath, string.Join("\n", messages.Select(x => $"{x.Time.ToLongTimeString()} >> {x}")));
            }
            catch
            {
                fm.WriteAllText(exceptionLogFilePath, string.Join("\n", messages.Select(x => $" -- >> {x}")));
            }
        }

        /// <summary>
        /// Returns the written file's path, or the text "No filemanager set" in its place when
        /// DataManager has no file manager.
        /// </summary>
        public static string WriteException(Exception e)
        {
            var fm = DataManager.fileManager;
            if (fm == null)
            {
                return "No filemanager set";
            }

            if (!fm.DirectoryExists("Logs"))
            {
                fm.CreateDirectory("Logs");
            }

            var winDriveName = "Logs";
            // Named by the local clock's tick count, so each call normally creates a new file
            // rather than replacing an earlier one.
            var exceptionLogFilePath = winDriveName + string.Format("/error_{0}.txt", DateTime.Now.Ticks);
            var sb = new System.Text.StringBuilder();

            // Walks the InnerException chain, writing each exception's ToString with an "Inner
            // Exception:" line between consecutive entries.
            var currentException = e;
            while (currentException != null)
            {
                sb.AppendLine(currentException.ToString());
                currentException = currentException.InnerException;
                if (currentException != null)
                {
                    sb.AppendLine("Inner Exception:");
                }
            }

            fm.WriteAllText(exceptionLogFilePath, sb.ToString());
            return fm.getWinPath(exceptionLogFilePath);
        }

        /// <summary>
        /// Handler for AppDomain unhandled exceptions; it and the UI-thread and unobserved-task
        /// handlers below each pass the exception to WriteLog.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteLog((Exception)e.ExceptionObject);
        }

        public static void UIThread_UnhandledException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            WriteLog(e.Exception);
        }

        internal static void TaskScheduler_UnobservedException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            WriteLog(e.Exception);
        }

        /// <summary>
        /// Matches a bracketed hex offset, " in ", a word in angle brackets (optionally
        /// space-padded), ":0", whitespace and "at". For example, "[0x0001a] in &lt;abc12&gt;:0 \n
        /// at" is replaced with "\n at:".
        /// </summary>
        public static Regex regex_cleanup = new Regex(@"\[0x\w+\]\sin\s\<\s?\w+\s?\>\:0\s+at");

        public static void WriteLog(Exception e)
        {

            // Missing audio hardware is never reported.
            if (e is NoAudioHardwareException)
            {
                return;
           }

            // Once the local clock passes version_released_date plus error_log_expiration_time,
            // nothing is written or sent.
            if (DateTime.Now > ApplicationSettings.version_released_date + ApplicationSettings.error_log_expiration_time)
            {
                return;
            }

            string crashReportPath = null;
            try
            {
                crashReportPath = Insights.WriteException(e);
            }
            catch
            {
            }

            var destination_email = "crash-reports@reports.example";
            var subject = string.Format("V: {0} E: {1} Player: {2} OS:{3}", ApplicationSettings.svn_version, e.GetType().Name, GameLogic.playerInfo?.name, devicename);
            var lastException = e;

            var stack_string = new StringBuilder();
            while (lastException != null)
            {
                var saveFullCallstack = lastException.ToString();
                // Each exception in the chain is added after regex_cleanup, with "Inner
                // Exception:" between consecutive entries.
                var custom_cleaned_from_managed_stacktrace = regex_cleanup.Replace(lastException.ToString(), "\n at:");
                stack_string.AppendLine(custom_cleaned_from_managed_stacktrace);
                lastException = lastException.InnerException;
                if (lastException != null)
                {
                    stack_string.AppendLine("Inner Exception:");
                }
            }

            var body = 
                $">>{DateTime.UtcNow.ToLongTimeString()}<< " +
                string.Format("Island: id: {0} name: \"{1}\" ", GameLogic.island?.island_id, GameLogic.island?.island?.editor_name) +
                string.Format("map_id: {0} Number of Players: {1} ", GameLogic.map?.map_id, GameLogic.players?.Length);
            // Player 0's coordinates are added only when the array holds a non-null first entry.
            if (GameLogic.players != null && GameLogic.players.Length > 0 && GameLogic.players[0] != null)
            {
                body = body +
                    string.Format("Coord player 0: x: {0}, y: {1}, z: {2} ", GameLogic.players[0].x, GameLogic.players[0].y, GameLogic.players[0].z) +
                    string.Format("\n\n {0}", stack_string);
            }
            else
            {
                body += string.Format("\n\n {0}", stack_string);
            }

            try
            {
                // Crash attachments: scene report in crash mode, three backup autosaves, no replay
                // and no screenshot, plus the exception file when WriteException returned a
                // non-blank result.
                var paths = new List<string>(ErrorReportManager.PrepareAttachmentsForErrorReport(true, 3, false, false, out var fm));
                if (!string.IsNullOrWhiteSpace(crashReportPath))
                {
                    paths.Add(crashReportPath);
                }
                ErrorReportManager.email_send(destination_email, subject, body, paths.ToArray(), fm);
            }
            catch (Exception e1)
            {
                // Retries once with no attachments and the first failure appended to the body; a
                // second failure is swallowed, so this step does not throw.
                try
                {
                    body = body + "\n\n ERROR SENDING ATTACHMENTS : " + e1.ToString();
                    
                    ErrorReportManager.email_send(destination_email, subject, body, null, null);
                }
                 catch
                 {
            
                 }
            }
        }
    }
}
