/*
 * Copies save files between local storage and the cloud and shows progress as a scrolling log. An
 * upload is a string enumerator kept in running_procedure; update advances it one step per frame
 * and logs each new state, so file reads and waiting are spread over frames. While an upload or
 * download runs, the service provider and data-manager loggers point at this window and the
 * buttons are disabled. operation_completed only sets a flag; on its next pass update re-enables
 * the buttons and restores the saved loggers. Upload progress and the cloud-completion event share
 * fileCounters.
 */
using PELRILOR.Base; using PELRILOR.Game; using PELRILOR.Drawing; using PELRILOR.Windows; using PELRILOR.Rpg; using PELRILOR.Input;
using PELRILOR.Storage;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;

using Matrix = Microsoft.Xna.Framework.Matrix;

namespace PELRILOR.Windows
{
	class Window_CloudSaves : Window_DB_Popup, ILogReceiver
	{
		Control_Button[] all_buttons;
		System.Collections.Generic.IEnumerator<string> running_procedure;

		/// <summary>
		/// Each yield is one frame. After a file is committed, the step keeps yielding "Sending..."
		/// while the data manager still has files queued, so the next file is read only once the
		/// queue drains. A read or commit exception counts as an error for that file, and the loop
		/// goes on.
		/// </summary>
		System.Collections.Generic.IEnumerator<string> procedure_upload(FileManager fm, string[] files)
		{
			disableButtons();
			GameLogic.serviceprovider.CloudOperationCompleted += Serviceprovider_CloudOperationCompleted;
			savedServiceproviderLog = GameLogic.serviceprovider.logger;
			savedDataManagerLog = DataManagerProxy.logger;
			GameLogic.serviceprovider.logger = this;
			DataManagerProxy.logger = this;
			// Index 0 counts successes, 1 holds the total, 2 counts errors; five files start as
			// {0, 5, 0}.
			fileCounters = new int[] { 0, files.Length, 0 };
			foreach (string item in files)
			{
				string message = item;
				try
				{
					using (var streamRead = fm.OpenStreamRead(item))
					{
						long len = streamRead.Length;
						var buffer = new byte[len];
						streamRead.Read(buffer, 0, (int)len);
						DataManagerProxy.commit_data(item, buffer);
					}
					message += " prepared for sending";
				}
				catch (Exception ex)
				{
					message += " error: " + ex.GetType().ToString();
					fileCounters[2]++;
				}
				yield return message;
				while (DataManagerProxy.hasFilesToSend())
				{
					yield return "Sending...";
				}
				yield return "Sleeping 0.5 s";
				System.Threading.Thread.Sleep(500);
			}
			yield return "All files processed";
			// Runs after the last file: the event handler is detached and the flag is set that
			// makes update restore the loggers and buttons.
			GameLogic.serviceprovider.CloudOperationCompleted -= Serviceprovider_CloudOperationCompleted;
			operation_completed();
		}

		int[] fileCounters = new int[3];
		string last_procedure_state=string.Empty;

		public Window_CloudSaves() : base(512, 512)
		{
			controls_cursor_size_boost = 4;

			setup(null);
		}

        protected override void make_controls_list(object ext)
        {
			suppress_cancel_button = true;

            base.make_controls_list(ext);

            var label = PELRILOR.Rpg.Vocab.command("options_cloud_download");
			var download_control = new Control_Button(label, this.command_download);
            this.add_control(download_control, int.MinValue);

            label = PELRILOR.Rpg.Vocab.command("options_cloud_upload");
            var upload_control = new Control_Button(label, this.command_upload);
            this.add_control(upload_control, int.MinValue);

            var button_list = new System.Collections.Generic.List<Control_Button>
            {
                download_control,
                upload_control
            };




            // The clear button is only offered in debug mode.
            if (ApplicationSettings.DebugMode)
            {
				Control_Button clear_button = new Control_Button(PELRILOR.Rpg.Vocab.command("options_clear_saves"), this.command_clear);
                this.add_control(clear_button, int.MinValue);
				button_list.Add(clear_button);
			}


			frame.distribute_horizontal(1, button_list, new Rect(0, 0, this.frame.width, 48 + lx), null);

            // The log area is the space between the button row and the OK button, less a gap of lx
            // on each side, cut into 28 px lines; 300 px gives 10 labels, with the remainder
            // dropped by integer division.
            var avail_height = this.ok_button.y - lx - (download_control.bottom +lx);

            this.count_lines = avail_height/28;
			text_controls = new Control_Label[count_lines];
			for (int i = 0; i < count_lines; i++)
			{
				text_controls[i] = new Control_Label("", 0, 1.0f, 1.0f);
				text_controls[i].x = 0;
                text_controls[i].y = (download_control.bottom) + i * 28 +2;
				text_controls[i].height = 26;
				text_controls[i].width = this.frame.width;
                text_controls[i].max_scrolling_width = 1024;
                text_controls[i].scroll_text = true;
				this.add_control(text_controls[i], int.MinValue);
			}
			// OK joins the list after the log labels are built, so disableButtons locks it too
			// while an operation runs.
			button_list.Add(ok_button);
			all_buttons = button_list.ToArray();
		}

		/// <summary>
		/// Deletes every file, then every subfolder found recursively, inside a ClearForCloud
		/// storage access. A failure on one item is logged and the rest continue. With no files it
		/// returns at once, without touching the folders.
		/// </summary>
		private bool command_clear(Point arg)
		{
			var fm = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
            fm.BeginStorageAccess(StorageAccessRequest.ClearForCloud, true);

			
			var all_files = fm.GetAllFiles().ToArray();
			if (all_files == null || all_files.Length == 0)
				return true;
			int file_count = 0;
            int dir_count = 0;
            foreach (var file in all_files)
			{
                try
				{
					if (fm.FileExists(file))
					{
						fm.DeleteFile(file);
						file_count++;
                    }
                }
				catch (Exception ex)
				{
					WriteLine(ex.Message);
				}
			}
			WriteLine(string.Format("{0} files deleted.", file_count));

            foreach (var directory in fm.GetSubfolders(".", true).ToArray())
			{
                try
				{

					if (fm.DirectoryExists(directory))
					{
						fm.DeleteDirectory(directory);
						dir_count++;
					}
                }
				catch (Exception ex)
				{
					WriteLine(ex.Message);
				}
			}
            WriteLine(string.Format("{0} directories deleted.", dir_count));
			fm.EndStorageAccess(StorageAccessRequest.ClearForCloud, true);
			return true;
		}

		void disableButtons()
		{
			foreach (var b in all_buttons)
			{
				b.active = false;
			}
		}
		void enableButtons()
		{
			foreach (var b in all_buttons)
			{
				b.active = true;
			}
		}

		private bool command_upload(Point arg)
		{
			FileManager fm = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);

            string root = fm.getWinPath("");

            // Paths are made relative to the save root. Names starting with "_" or ending in
            // "_gbkp" are left out.
            var all_files = fm.GetAllFiles().Select((file) => { return file.Replace(root + '/', ""); }).Where((file) =>
            {
                return ! ( file.StartsWith("_")) && !(file.EndsWith("_gbkp"));
            }).ToArray();
            
            // With nothing to send, no procedure starts and the buttons stay enabled.
            if (all_files == null || all_files.Length == 0)
            {
                return true;
            }

            // No work happens here: update drives the enumerator through MoveNext, and a new
            // upload replaces any that is still running.
            running_procedure = procedure_upload(fm, all_files);

            return true;
		}

        /// <summary>
        /// Called once per cloud operation; the last log label is used as the counter line, so {2,
        /// 5, 1} shows "Success 2  Total 5  Errors 1".
        /// </summary>
        private void Serviceprovider_CloudOperationCompleted(bool success)
        {
            if (success) this.fileCounters[0]++;
			else this.fileCounters[2]++;


			text_controls.Last().text = string.Format("Success {0}  Total {1}  Errors {2}",fileCounters[0],fileCounters[1],fileCounters[2]);
        }

        public override void update()
		{
			// The download callback sets this flag from a task, so buttons and loggers are
			// restored here during update rather than in the callback.
			if (flag_metadata_received)
			{
				flag_metadata_received = false;
				enableButtons();
				DataManagerProxy.logger = savedDataManagerLog;
				GameLogic.serviceprovider.logger = savedServiceproviderLog;
			}

			if (running_procedure != null)
			{
				if (!running_procedure.MoveNext())
				{
					running_procedure = null;
					last_procedure_state = string.Empty;
				}
				else
				{
					// Only a change of state is logged, so a run of "Sending..." steps adds a
					// single line.
					if (last_procedure_state != running_procedure.Current)
					{
						WriteLine(running_procedure.Current);
						last_procedure_state = running_procedure.Current;
					}
				}
			}

			base.update();
		}

		private void on_forceful_cloud_upload_finished(Task<bool> task)
		{
			enableButtons();
		}

		private bool command_download(Point arg)
		{

			disableButtons();
			FileManager fm = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
			if (fm.FileExists("cloud_blacklist.txt"))
				fm.DeleteFile("cloud_blacklist.txt");
			savedServiceproviderLog = GameLogic.serviceprovider.logger;
			savedDataManagerLog = DataManagerProxy.logger;
			GameLogic.serviceprovider.logger = this;
			DataManagerProxy.logger = this;
			// The metadata request runs on a separate task; its completion callback only sets
			// flag_metadata_received.
			Task.Factory.StartNew(() =>
			{
				GameLogic.serviceprovider.GetCloudSaveMetadata(operation_completed, true);
			});


			return true;
		}
		void operation_completed()
		{
			flag_metadata_received = true;
		}

		int count_lines;



		bool flag_metadata_received;

		public void WriteLine(string text)
		{
			text = text.Replace("[GpG] ", "");

			// Counter messages update the last label instead of the log; "File Counters : 3/5/1"
			// shows "Success 3  Total 5  Errors 1".
			if (text.StartsWith("File Counters : "))
			{
				var counters = text.Substring("File Counters : ".Length).Split('/');
				text_controls.Last().text = "Success " + counters[0] + "  Total " + counters[1] + "  Errors " + counters[2];
				return;
			}

			// Capacity is count_lines - 1, one fewer than the labels, which keeps the last label
			// free for the counter line; text containing newlines adds one entry per line.
			if (log_list == null)
				log_list = new FixedList<string>(count_lines - 1);

			var split_lines = text.Split('\n');
			foreach (var l in split_lines)
				log_list.Add(l);


			for (int i = 0; i < log_list.Count; i++)
			{
				text_controls[i].text = log_list[i];
			}

			
		}

		private FixedList<string> log_list;
		Control_Label[] text_controls;
		ILogReceiver savedServiceproviderLog, savedDataManagerLog;

		public void LogMessage(string text)
		{
			WriteLine(text);
		}
	}
}
