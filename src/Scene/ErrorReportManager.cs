/*
 * Collects an error report from the player or from a crash and mails it with attachments.
 * ReportError packs saves, logs, a scene report, a screenshot and logged messages through
 * PrepareAttachmentsForErrorReport. It then queues configure_and_send_email on ProcedureManager.
 * That procedure asks for a description and a contact in popups, sends the mail on a background
 * task while a spinner turns, and offers to open the report board. email_send is the shared SMTP
 * step and is also called by Insights.WriteLog for crashes. Attachment files are written under
 * fixed names through the DataManager file manager, so each new report replaces the files of the
 * previous one.
 */
namespace PELRILOR.Scene
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Text;
    using System.Threading.Tasks;
    using PELRILOR.Base;
    using PELRILOR.Drawing;
    using PELRILOR.Game;
    using PELRILOR.Input;
    using PELRILOR.Rpg;
    using PELRILOR.Storage;
    using PELRILOR.Windows;
    using Microsoft.Xna.Framework;

    public static class ErrorReportManager
    {
        /// <summary>
        /// Coroutine stepped once per ProcedureManager.Update: each yield return 1 hands control
        /// back, so the popups, the spinner and the wait for the mail are spread over successive
        /// updates. Cancelling the description popup ends the procedure with nothing sent.
        /// Disposing that popup has the same effect, because await_window's three-argument form
        /// treats disposal as cancel. Cancelling the contact popup only leaves the contact empty.
        /// </summary>
        private static IEnumerator<int> configure_and_send_email(Window_Base caller, string[] attachments, FileManager fm)
        {
            var exit = false;
            string destination_email = null;
            string destination_board_address = null;
            caller?.deactivate();
            // Reports from this dialog go to the public triage board: its mail address receives
            // the report, and its web page is what the final prompt's first choice opens.
            destination_board_address = urlPublicTriage;
            destination_email = destinationAddressPublicTriage;

            var email_name = "Error report board";
            string error_body = Vocab.command("error_body_default");
            var window_text = new Window_Pop_Text(Vocab.command("error_body_prompt"), error_body, 1024, 8, false, false);
            window_text.viewport = caller.viewport;
            WindowManager.Select(0, window_text);
            window_text.tab_pressed(false);
            // The OK callback copies the edited text out before the window is disposed below;
            // cancel or disposal sets exit instead.
            var awaiter = ProcedureManager.await_window(window_text, delegate
            {
                error_body = window_text.get_text();
            }, delegate
            {
                exit = true;
            });
            // Drives the nested awaiter one step per step of this procedure, so the popup gets one
            // input and update pass per ProcedureManager.Update.
            while (awaiter.MoveNext())
            {
                yield return 1;
            }

            window_text.dispose();
            if (exit)
            {
                // The caller was deactivated at the start, so it is reactivated on this early exit
                // just as on the normal path.
                caller?.activate(true);
                yield break;
            }

            var contact = string.Empty;
            window_text = new Window_Pop_Text(Vocab.command("error_email_prompt"), contact, 256, 1, false, true);
            window_text.viewport = caller.viewport;
            WindowManager.Select(0, window_text);
            window_text.tab_pressed(false);
            awaiter = ProcedureManager.await_window(window_text, delegate
            {
                contact = window_text.get_text();
            }, delegate
            {
                // Cancelling here still sends the report, only without a contact.
                contact = string.Empty;
            });
            while (awaiter.MoveNext())
            {
                yield return 1;
            }

            window_text.dispose();
            var service_message = Vocab.command("error_please_wait") + "\\^";
            if (!string.IsNullOrWhiteSpace(contact))
            {
                // Blank or whitespace contacts are left as they are and are not appended to the
                // body below.
                contact = email_scramble(contact);
            }

            // Sending email
            MessageManager.create(0, service_message, false);

            Exception sendException = null;
            bool email_sent = false;
            try
            {
                // Builds the subject. The body's line breaks become spaces; CRLF is turned into LF
                // first, so each CRLF becomes a single space and no carriage return is left. The
                // flattened text goes through LimitLength(64) after the version, then the tags and
                // labels are appended. For example, version 1234 and body "Crash\r\non load" give
                // "V: 1234 Crash on load" before the tag and label text.
                var message_to_send_only_first_line = error_body.Replace("\r\n", "\n").Replace("\n", " ");
                var title = string.Format("V: {0} {1}", ApplicationSettings.svn_version, message_to_send_only_first_line.LimitLength(64));
                title = title + " " + tags.join(" ") + " " + labels.join(" ");
                // The mailed body starts with the UTC date and time, version, player name, device
                // name, island id and editor name, map id and player count, followed by the
                // player's text and, if present, "| " plus the scrambled contact. The
                // null-conditional accesses format as empty text when no game is loaded.
                error_body = $">>{DateTime.UtcNow.ToShortDateString()} {DateTime.UtcNow.ToShortTimeString()}" +
                    $"<< V: {ApplicationSettings.svn_version} Pl: {GameLogic.playerInfo?.name} OS:{Insights.devicename}" +
                    string.Format(" Island: [{0}] \"{1}\"/{2} NPlayers: {3} ", GameLogic.island?.island_id, GameLogic.island?.island?.editor_name, GameLogic.map?.map_id, GameLogic.players?.Length) +
                    error_body + (string.IsNullOrWhiteSpace(contact) ? string.Empty : "| " + contact);
                // SmtpClient.Send blocks, so it runs on a task while this coroutine keeps
                // yielding. The task reports back only through sendException and email_sent.
                // email_sent is set in finally, so the wait loop below also ends when sending
                // fails.
                Task.Factory.StartNew(delegate
                {
                    try
                    {
                        email_send(destination_email, title, error_body, attachments, null);
                    }
                    catch (Exception ex)
                    {
                        sendException = ex;
                    }
                    finally
                    {
                        email_sent = true;
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached if building the strings or starting the task throws. email_sent then
                // stays false, but the non-null sendException ends the wait loop at once, and its
                // message is shown to the player.
                sendException = ex;
            }

            yield return 1;
            yield return 1;
            Sprite loading_sprite = null;
            if (loading_sprite != null)
            {
                loading_sprite.dispose();
            }

            // The spinner has no viewport, so it is positioned in screen space and the inverse
            // viewport transform below is not applied; it sits at the centre of the render size.
            loading_sprite = Sprite.Create();
            loading_sprite.viewport = null;
            loading_sprite.visible = true;
            loading_sprite.bitmap = GraphicCache.picture("loading");
            var screen_unit = 48;
            if (InputManager.touch_friendly_ui)
            {
                screen_unit = 72;
            }

            // Scales the picture so its height becomes screen_unit pixels, 48 normally or 72 on a
            // touch-friendly UI. A 96-pixel-high bitmap gets zoom 0.5, or 0.75 on touch.
            loading_sprite.zoom_x = loading_sprite.zoom_y = (float)screen_unit / (float)loading_sprite.bitmap.height;
            loading_sprite.ox = loading_sprite.bitmap.width / 2;
            loading_sprite.oy = loading_sprite.bitmap.height / 2;
            loading_sprite.z = 252;
            var spriteCoord = new Vector2(GraphicSettings.render_width / 2, GraphicSettings.render_height / 2);
            if (loading_sprite.viewport != null)
            {
                spriteCoord = Vector2.Transform(spriteCoord, loading_sprite.viewport.inverse_draw_transform);
            }

            loading_sprite.x = (int)(spriteCoord.X);
            loading_sprite.y = (int)(spriteCoord.Y);
            var service_t_rotation = 0;
            // Turns the spinner 30 degrees every 15 updates, so a full turn takes 12 × 15 = 180
            // updates. It keeps turning until the task has finished or an exception has been
            // recorded.
            while (!email_sent && sendException == null)
            {
                service_t_rotation = (service_t_rotation + 1) % 15;
                if (service_t_rotation == 0)
                {
                    loading_sprite.angle += 30;
                }

                yield return 1;
            }

            loading_sprite.dispose();
            // On success the message is the localized feedback text formatted with email_name; on
            // failure it is the exception's own Message.
            service_message = (sendException == null ? string.Format(Vocab.command("error_check_feedback"), email_name) : sendException.Message).ToString();

            caller?.activate(true);
            caller?.show_feedback(service_message, 1.5f, new Point(), 164);
            MessageManager.create(0, service_message, false);
            if (sendException == null)
            {
                service_message = Vocab.command("error_check_prompt");
                // Offered only after a successful send. The first choice opens the board page
                // through see_report_error; the second only deactivates and reactivates the
                // caller. Both labels come from system command terms 19 and 22.
                MessageManager.create_with_choices(0, service_message, new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name }, new Action[] { delegate { see_report_error(caller, destination_board_address); }, delegate { caller?.deactivate(); caller?.activate(true); } }, MessageCancelType.Second, false);
            }
        }

        private static string email_scramble(string contact)
        {
            return contact.Replace("gmail", "POSTAG").Replace("hotmail", "POSTACALDA").Replace("mail", "POSTA").Replace("@", "CHIOCCIOLA").Replace(".", "PUNTO");
        }

        private static string originAddressName = "error-reports@reports.example";
        private static string accountPassword = "SMTP_PASSWORD";
        private static string destinationAddressNameGameplay = "report-bot+gameplay@boards.example";
        private static string destinationAddressNameGraphics = "report-bot+graphics@boards.example";
        private static string destinationAddressNameProgramming = "report-bot+programming@boards.example";
        private static string destinationAddressPublicTriage = "report-bot+triage@boards.example";
        private static string urlPublicTriage = "https://boards.example/b/public-error-report-board";
        private static string[] email_boards = new[] { destinationAddressNameGameplay, destinationAddressNameGraphics, destinationAddressNameProgramming };

        private static string[] url_boards = new[]
        {
            "https://boards.example/b/gameplay", "https://boards.example/b/graphics",
            "https://boards.example/b/programming"
        };

        /// <summary>
        /// Sends one message synchronously to smtp_host on smtp_port. Any exception from building
        /// or sending, including a non-numeric smtp_port option, goes to the caller. In
        /// configure_and_send_email the caller is the background task; in Insights.WriteLog the
        /// exception leads to a retry without attachments. Disposing the MailMessage also disposes
        /// its attachments, which releases their files, and the client is disposed after it.
        /// </summary>
        public static void email_send(string destination_email, string subject, string body, string[] attachment_paths, FileManager fm)
        {
            SmtpClient client = null;
            {
                using (client = new SmtpClient(smtp_host, smtp_port))
                {
                    using (var message = new MailMessage())
                    {
                        message.From = new MailAddress(originAddressName);
                        message.To.Add(destination_email);
                        message.Subject = subject;
                        message.Body = body;
                        // A null list sends the message with no attachments; the crash path's
                        // retry relies on this.
                        if (attachment_paths != null)
                        {
                            foreach (var s in attachment_paths)
                            {
                                var attachment = new Attachment(s);
                                message.Attachments.Add(attachment);
                            }
                        }

                        client.Port = smtp_port;
                        // The code's own server takes the login over TLS (STARTTLS); a server the start options
                        // name, such as a test server on this machine, is reached without it.
                        client.EnableSsl = smtp_host == smtpClient;
                        client.Credentials = new NetworkCredential("SMTP_USERNAME", accountPassword);
                        client.Send(message);
                    }
                }
            }
        }

        private static string[] tags = { };
        /// <summary>
        /// Appended after tags to the subject that configure_and_send_email builds.
        /// </summary>
        private static string[] labels = new[] { "#automatic" };

        /// <summary>
        /// Opens the board page, then deactivates and reactivates the caller, the same pair of
        /// calls the prompt's other choice runs.
        /// </summary>
        private static void see_report_error(Window_Base caller, string destination_board_address)
        {
            GameServices.open_http(destination_board_address);
            caller?.deactivate();
            caller?.activate(true);
        }

        /// <summary>
        /// Attachments are gathered at once, before the procedure is queued, so the save, scene
        /// report and screenshot reflect the moment of the request rather than the moment the
        /// popups close. Arguments: not a crash report, four backup autosaves, no replay, with
        /// screenshot.
        /// </summary>
        internal static void ReportError(Window_Base win)
        {
            var attachments_paths = PrepareAttachmentsForErrorReport(false, 4, false, true, out FileManager fm);
            ProcedureManager.EnqueueProcedure(configure_and_send_email(win, attachments_paths.ToArray(), fm));
        }

        private static string smtpClient = "mail.reports.example";
        private static int smtpPort = 587;

        /// <summary>
        /// The mail server the reports go to: the start options smtp_host and smtp_port (e.g. smtp_host=localhost
        /// smtp_port=2525) point it elsewhere; without them it is the one above.
        /// </summary>
        private static string smtp_host => ApplicationSettings.startup_options.GetValueOrDefault("smtp_host", smtpClient);
        /// <summary>
        /// int.Parse throws FormatException for a non-numeric smtp_port option; this happens when
        /// email_send creates the client.
        /// </summary>
        private static int smtp_port => ApplicationSettings.startup_options.TryGetValue("smtp_port", out var port) ? int.Parse(port) : smtpPort;

        /// <summary>
        /// Writes each attachment through the data file manager and returns their paths in this
        /// order: save pack, session logs, scene report, screenshot, logged messages, replay. Each
        /// step has its own empty catch, so a failing step only leaves its own file out of the list
        /// and the later steps still run. fm hands back the manager that was used.
        /// </summary>
        public static List<string> PrepareAttachmentsForErrorReport(bool for_crash, int n_autosaves_to_pack, bool attachReplay, bool take_image, out FileManager fm)
        {
            string current_save_dirname = null;

            fm = DataManager.fileManager;
            var zm = ApplicationSettings.GetZipManagerFor(fm);
            var packFileName = "Save.ddws";
            var attachments = new List<string>();

            // A fresh save for the report is made only on the map or in the pause menu; anywhere
            // else current_save_dirname stays null and the pack holds only autosaves.
            var check_pause_menu = SceneManager.scene is Scene_Map || SceneManager.scene is Scene_PauseMenu;
            if (check_pause_menu)
            {
                current_save_dirname = DataManager.save_game_for_error_report();
            }

            try
            {
                prepare_saves_attachments(n_autosaves_to_pack, current_save_dirname, fm, zm, packFileName, attachments);
            }
            catch
            {
            }

            try
            {
                prepare_logs_attachments(fm, zm, attachments);
            }
            catch
            {
            }

            try
            {
                prepare_scene_state_attachments(fm, attachments, for_crash);
            }
            catch
            {
            }

            // The screenshot needs both a snapped screen and take_image; the crash path in
            // Insights.WriteLog passes false.
            if (Graphics.last_snapped_screen != null)
            {
                if (take_image)
                {
                    try
                    {
                        prepare_image_attachment(fm, attachments);
                    }
                    catch
                    {
                    }
                }
            }

            // Skipped when there are no logged messages, so no empty text file is attached.
            if (InsightsPool.logged_messages != null && InsightsPool.logged_messages.Count > 0)
            {
                try
                {
                    prepare_logged_messages_attachments(fm, attachments);
                }
                catch
                {
                }
            }

            if (attachReplay)
            {
                try
                {
                    prepare_replay_attachments(fm, zm, attachments);
                }
                catch
                {
                }
            }

            return attachments;
        }

        private static void prepare_replay_attachments(FileManager fm, ZipManager zm, List<string> attachments)
        {
            // Packs Replay.ddb into Replay.zip and deletes the raw file, so only the zip remains
            // on disk and is attached.
            ReplayManager.CreateReplayFile("Replay", fm);
            zm.packFile("Replay.zip", "Replay.ddb");
            fm.DeleteFile("Replay.ddb");
            var replayFilePath = fm.getWinPath("Replay.zip");
            attachments.Add(replayFilePath);
        }

        private static void prepare_logged_messages_attachments(FileManager fm, List<string> attachments)
        {
            if (fm.FileExists("LoggedMessages.txt"))
            {
                fm.DeleteFile("LoggedMessages.txt");
            }

            // One line per message in the form "[long time] >> message", joined with "\n".
            fm.WriteAllText("LoggedMessages.txt", string.Join("\n", InsightsPool.logged_messages.Select(x => $"[{x.Time.ToLongTimeString()}] >> {x}")));
            var messageLogPath = fm.getWinPath("LoggedMessages.txt");
            attachments.Add(messageLogPath);
        }

        private static void prepare_image_attachment(FileManager fm, List<string> attachments)
        {
            if (fm.FileExists("ErrorPic.png"))
            {
                fm.DeleteFile("ErrorPic.png");
            }

            // SavePngShort is given the name without extension; the attached path is ErrorPic.png,
            // the same name the delete above checks for.
            Graphics.last_snapped_screen.SavePngShort("ErrorPic", false, fm, false, default(Rectangle));
            var snappingPath = fm.getWinPath("ErrorPic.png");
            attachments.Add(snappingPath);
        }

        private static void prepare_logs_attachments(FileManager fm, ZipManager zm, List<string> attachments)
        {
            // Packs only when a Logs folder exists and holds files, so no empty archive is
            // attached.
            if (fm.DirectoryExists("Logs") && fm.GetFiles("Logs", "*.*", false).Length > 0)
            {
                var zipLogPath = "SessionLogs.zip";
                if (fm.FileExists(zipLogPath))
                {
                    fm.DeleteFile(zipLogPath);
                }

                zm.packFolders(zipLogPath, new List<string> { "Logs" }, true);
                var attachmentFilePath = fm.getWinPath(zipLogPath);
                attachments.Add(attachmentFilePath);
            }
        }

        private static void prepare_scene_state_attachments(FileManager fm, List<string> attachments, bool for_crash_report)
        {
            // The old report is deleted even when there is no scene, so no file from an earlier
            // report stays under this name; with no scene nothing is attached.
            if (fm.FileExists("eSceneReport.txt"))
            {
                fm.DeleteFile("eSceneReport.txt");
            }

            if (SceneManager.scene != null)
            {
                var sb = new StringBuilder();
                SceneManager.create_state_report(sb, for_crash_report);
                fm.WriteAllText("eSceneReport.txt", sb.ToString());
                var sceneReportPath = fm.getWinPath("eSceneReport.txt");
                attachments.Add(sceneReportPath);
            }
        }

        /// <summary>
        /// Collects save files and folders and packs them all into packFileName. If
        /// GameLogic.playerInfo is null, the GetMainDirectory call throws, and the caller's empty
        /// catch leaves the save pack out.
        /// </summary>
        private static void prepare_saves_attachments(
            int n_autosaves_to_pack,
            string current_save_dirname,
            FileManager fm,
            ZipManager zm, string packFileName,
            List<string> attachments)
        {
            if (fm.FileExists(packFileName))
            {
                fm.DeleteFile(packFileName);
            }

            var main_save_path = GameLogic.playerInfo.GetMainDirectory();
            var autosave_paths = Path.Combine(main_save_path, "Autosave");
            var sequenceSaveDirectoryPathToPack = new List<string>();
            // When a zipped autosave exists, it is listed as one file, together with the current
            // save folder but without that folder's FOW subfolder. Otherwise the current save
            // folder and the Autosave folder are each listed along with their FOW subfolders.
            if (fm.FileExists(autosave_paths + ".zip"))
            {
                if (!string.IsNullOrWhiteSpace(current_save_dirname))
                {
                    sequenceSaveDirectoryPathToPack.Add(current_save_dirname);
                }

                sequenceSaveDirectoryPathToPack.Add(autosave_paths + ".zip");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(current_save_dirname))
                {
                    sequenceSaveDirectoryPathToPack.Add(current_save_dirname);
                    sequenceSaveDirectoryPathToPack.Add(Path.Combine(current_save_dirname, "FOW"));
                }

                if (fm.DirectoryExists(autosave_paths))
                {
                    sequenceSaveDirectoryPathToPack.Add(autosave_paths);
                    sequenceSaveDirectoryPathToPack.Add(Path.Combine(autosave_paths, "FOW"));
                }
            }

            // Backups 0 to n_autosaves_to_pack - 1 are checked; with 4, indexes 0 to 3. For each
            // index the zip file is preferred over the folder, and an index with neither is
            // skipped.
            for (var i = 0; i < n_autosaves_to_pack; i++)
            {
                var autosave_path_zip = Path.Combine(main_save_path, $"Autosave.zip_bk_{i}");
                var autosave_path = Path.Combine(main_save_path, $"Autosave_bk_{i}");
                if (fm.FileExists(autosave_path_zip))
                {
                    sequenceSaveDirectoryPathToPack.Add(autosave_path_zip);
                }
                else if (fm.DirectoryExists(autosave_path))
                {
                    sequenceSaveDirectoryPathToPack.Add(autosave_path);
                    sequenceSaveDirectoryPathToPack.Add(Path.Combine(autosave_path, "FOW"));
                }
            }

            zm.packFolders(packFileName, sequenceSaveDirectoryPathToPack);
            var pathAttachment = fm.getWinPath(packFileName);
            attachments.Add(pathAttachment);
        }
    }
}
