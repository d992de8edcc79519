/*
 * Maps relative names onto a folder of the local file system and performs file and directory
 * operations there through System.IO. Operations resolve their argument through getWinPath, which
 * roots relative names under override_base_folder or base_folder plus subPath, and listing methods
 * turn results back into names relative to that root. Opening a file for writing and renaming a
 * directory retry after growing sleeps, and deleting a directory retries after short sleeps,
 * before giving up. getAvailableSpace reports free space with a fixed lower bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using PELRILOR.Base;

namespace PELRILOR.Storage
{
	public class FileManager_StorageFolder : FileManager
	{
		/// <summary>
		/// indicates wether base folder is acessed via shell paths (like android artifacts, or via cloud)
		/// </summary>
		bool IsCloudStoredFolder; 
		
		#region base_folder
		/// <summary>
		/// base directory, should be the OS relative directoryname
		/// </summary>
		protected string base_folder = ".";

		public string BaseFolder { get { return base_folder; } }

		/// <summary>
		/// subpath, contains subfolders of the base_folder
		/// </summary>
		public string subPath;

		/// <summary>
		/// When set, getWinPath roots relative names here instead of under base_folder.
		/// </summary>
		public string override_base_folder;

		public override bool stream_supports_length { get { return true; } }

		/// <summary>
		/// Null or empty becomes ".", and the result is made absolute against the current
		/// directory, e.g. "saves" with current directory "/home/game" becomes "/home/game/saves";
		/// a failure to create the folder is only logged.
		/// </summary>
		public virtual void setBaseFolder(string rootedBase)
		{
			if (String.IsNullOrEmpty(rootedBase))
				rootedBase = ".";
			base_folder = Path.GetFullPath(rootedBase);
			MyDebug.WriteLine("Filemanager base_folder is " + base_folder, MyDebug.LogFlags.General);
			try
			{
				if (!Directory.Exists(base_folder))
				{
					CreateDirectory(base_folder);
				}
			}
			catch (Exception e)
			{
				MyDebug.WriteLine(e.Message, MyDebug.LogFlags.General);
			}
		}
		#endregion //base_folder


		/// <summary>
		/// Create a new instance for caching IO to the given directory, may be limited to a sub-path of the base-directory
		/// </summary>
		/// <param name="base_folder">
		/// should use the full directory name since position through Environment.CurrentDirectory might change.
		/// </param>
		public FileManager_StorageFolder(string base_folder) : this(base_folder, false) { }
		public FileManager_StorageFolder(string base_folder, bool isCloudStored)
		{
			this.IsCloudStoredFolder = isCloudStored;
			this.saveMethod = FileManager.SaveMethod.STORAGEFOLDER;
			setBaseFolder(base_folder);
		}
		public override Stream OpenStreamRead(string name)
		{
			return File.OpenRead(getWinPath(name));
		}

		public override Stream OpenStreamWrite(string relative_name, FileMode mode)
		{
			Stream stream = null;
			string thePath = getWinPath(relative_name);
			string directoryName = Path.GetDirectoryName(thePath);
			if (directoryName != null && directoryName.Length > 0 && !Directory.Exists(directoryName))
			{
				CreateDirectory(directoryName);
			}
			// Up to four attempts: the first three failures are followed by waits of 500, 1000 and
			// 1500 ms, and the fourth failure rethrows the exception.
			int safeguard = 0;
			while (true)
			{
				try
				{
					if (mode == FileMode.Append)
					{
						stream = File.Open(thePath, FileMode.Append);
					}
					else
					{
						// Any mode other than Append creates or truncates the file, with a
						// 4096-byte buffer.
						stream = File.Create(thePath, 4096);
					}
					break;
				}
				catch (Exception e)
				{
					MyDebug.WriteLine(e);
					if (safeguard >= 3)
                        throw;
					safeguard++;
					TaskSupport.Sleep(500 * safeguard);
				}
			}
			return stream;
		}

		public override string[] GetDirs(string name)
		{
			string[] result;
			// The name argument is the pattern applied to the root's top-level directories, not a
			// folder to list; a missing root gives an empty array.
			if (Directory.Exists(getWinPath("")))
			{
				string[] allDirs = Directory.GetDirectories(getWinPath(""));
				result = FindFilesPatternToRegex.FindFilesEmulator(name, allDirs.ToList());
			}
			else
				result = new string[0];
			return result;
		}

		public override string[] GetSubfolders(string name, bool recursive)
		{
			var rooted_base = getWinPath(name);
			var dirs = Directory.GetDirectories(rooted_base, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
			// Strips the root prefix and separators, e.g. root "/data/save" and "/data/save/maps"
			// yield "maps".
			return dirs.Select(s => s.Remove(0,rooted_base.Length).Trim('\\').Trim('/')).ToArray();
		}
		
		public override string[] GetFiles(string path, string pattern, bool recursive)
		{
			string[] result;
			if (!Directory.Exists(getWinPath("")))
			{
				result = new string[0];
			}
			else
			{
				if (!Directory.Exists(getWinPath(path)))
				{
					result = new string[0];
				}
				else
				{
					SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
					// Candidates are filtered by Directory.GetFiles and then again by
					// FindFilesEmulator on the relative names.
					var filesUnclean = new List<String>(Directory.GetFiles(getWinPath(path), pattern, option));
					var rootname = getWinPath(path);
					var files = filesUnclean.ConvertAll(
						s => s.Replace("//", "/").Remove(0, rootname.Length).Trim(new char[] { '\\', '/' })
						);
					result = FindFilesPatternToRegex.FindFilesEmulator(pattern, files);
				}
			}
			return result;
		}
		
		public override string getWinPath(string path)
		{
			// Rooted paths are returned as they are; relative ones are combined and normalized,
			// e.g. base_folder "/data/save", subPath "slot1" and "a/b.dat" give
			// "/data/save/slot1/a/b.dat".
			if (!Path.IsPathRooted(path))
			{
				path = Path.GetFullPath(Path.Combine(override_base_folder??base_folder, subPath??"", path));
			}
			return path;
		}

		public override string getLocalPath(string path)
		{
			// The root is removed in both backslash and forward-slash forms; subPath is then
			// removed wherever it occurs in the string.
			string search = getWinPath("") + "\\";
			path = path.Replace(search, "");
			search = search.Replace("\\", "/");
			path = path.Replace(search, "");

			if (!string.IsNullOrWhiteSpace(subPath))
			{
				path = path.Replace(subPath??"", "");
			}

			path = path.Replace("//", "/");
			return path;
		}

		public override bool FileExists(string filename)
		{
			return File.Exists(getWinPath(filename));
		}

		public override bool DeleteFile(string target_filename)
		{
			// Returns false rather than throwing when the file is missing.
			if (!FileExists(target_filename))
			{
				return false;
			}
			File.Delete(Path.Combine(getWinPath(target_filename)));
			return true;
		}

		protected override void DirectoryRecursiveActionFiles(string pathed_dirname, Action<string> par)
		{
			// Depth-first: all subfolders are visited before the files of the current folder, so
			// files in deeper folders reach the callback first.
			string[] directories = Directory.GetDirectories(pathed_dirname);
			foreach (string directory in directories)
			{
				MyDebug.WriteLine(directory, MyDebug.LogFlags.General);
				string local_directory = directory;
				// Entries not already prefixed with the folder path are joined to it with "/".
				if (!local_directory.StartsWith(pathed_dirname))
				{
					local_directory = pathed_dirname + "/" + local_directory;
				}
				DirectoryRecursiveActionFiles(local_directory, par);
			}
			string[] files = Directory.GetFiles(pathed_dirname);
			foreach (string file in files)
			{
				string local_file = file;
				if (!local_file.StartsWith(pathed_dirname))
				{
					local_file = pathed_dirname + "/" + local_file;
				}
				par.Invoke(local_file);
			}
		}

		/// <summary>
		/// Visits only the immediate subdirectories; it does not descend further.
		/// </summary>
		protected override void DirectoryRecursiveActionDirs(string pathed_dirname, Action<string> par)
		{
			string[] directories = Directory.GetDirectories(pathed_dirname);
			foreach (string directory in directories)
			{
				string local_directory = directory;
				if (!local_directory.StartsWith(pathed_dirname))
				{
					local_directory = pathed_dirname + "/" + local_directory;
				}
				par.Invoke(local_directory);
			}
		}

		public override IOResult DeleteDirectory(string dirname)
		{
			// Child directories are deleted bottom-up first; their results are not checked.
			foreach (string current in this.GetDirectories(dirname))
			{
				this.DeleteDirectory(current);
			}
			var path = getWinPath(dirname);
			try
			{
				Directory.Delete(path, true);
			}
			catch (IOException)
			{
				TaskSupport.Sleep(100);
				try
				{
					Directory.Delete(path, true);
				}
				catch
				{
					return IOResult.Exception;
				}
			}
			catch (UnauthorizedAccessException)
			{
				try
				{
					TaskSupport.Sleep(100);
					Directory.Delete(path, true);
				}
				catch (UnauthorizedAccessException)
				{
					// When access is still denied, files ending in "png" get that ending replaced
					// by "bin" (e.g. "a.png" becomes "a.bin") before a last attempt; other
					// exception types from the retry propagate.
					foreach (string s in Directory.GetFiles(path))
					{
						TaskSupport.Sleep(15);
						if (s.EndsWith("png"))
						{
							File.Move(s, s.Remove(s.Length - 3) + "bin");
						}
					}
					TaskSupport.Sleep(100);
					try
					{
						Directory.Delete(path, true);
					}
					catch
					{
						return IOResult.Exception;
					}
				}
			}
			return IOResult.Success;
		}

		protected string[] GetDirectories(string dirname)
		{
			return Directory.GetDirectories(getWinPath(dirname));
		}

		public override bool DirectoryExists(string dirname)
		{
			// Empty or "." counts as the root and exists without a disk check.
			if (dirname.Length == 0 || dirname == "." || dirname == "")
			{
				return true;
			}
			string directory_path = getWinPath(dirname);
			return Directory.Exists(directory_path);
		}
		public override void CreateDirectory(string directoryName)
		{
			this.InternalCreateDirectory(directoryName);
		}

		private void InternalCreateDirectory(string directoryName)
		{
			// Missing ancestors are created first by recursion, which stops at the first parent
			// that DirectoryExists reports as present.
			var parent = Path.GetDirectoryName(directoryName);
			if (!DirectoryExists(parent))
			{
				this.InternalCreateDirectory(parent);
			}
			var directoryInfo = getWinPath(directoryName);
			Directory.CreateDirectory(getWinPath(directoryName));
		}
		
		public override void CopyFile(string source, string target)
		{
			File.Copy(getWinPath(source), getWinPath(target));
		}

		public override DateTimeOffset GetLastWriteTime(string filename)
		{
			return File.GetLastWriteTime(getWinPath(filename));
		}
		public override long GetFileSize(string filename)
		{
			string path = getWinPath(filename.TrimStart(new char[]
				{
					'/'
				}));
			return new FileInfo(path).Length;
		}
		public override void FileMove(string source, string target)
		{
			File.Move(getWinPath(source), getWinPath(target));
		}

		public override void RenameDirectory(string source, string target)
		{
			int safeguard = 0;
			while (true)
			{
				try 
				{
					var sourcePath = getWinPath(source);
					var targetPath = getWinPath(target);
					Directory.Move(sourcePath, targetPath);
				}
				catch(Exception e)
				{
					MyDebug.LogError(8, "Exception while moving directory", e);
					safeguard++;
					// Three attempts in total: waits of 500 and 1000 ms follow the first two
					// failures, and the third failure is rethrown.
					if (safeguard >= 3)
						this.manageIOException(e);
					TaskSupport.Sleep(500 * safeguard);
					continue;
				}
				break;
			}
		}
		
		/// <summary>
		/// Rethrows through ExceptionDispatchInfo so the original stack trace is kept.
		/// </summary>
		void manageIOException(Exception e)
		{
			var exceptionInfo = ExceptionDispatchInfo.Capture(e);
			exceptionInfo.Throw();
		}

		/// <summary>
		/// Return the maximum free space of all drives in bytes
		/// </summary>
		/// <returns>space [byte]</returns>
		public override long getAvailableSpace()
		{
			long size = -1;
			// The floor is 1 GiB minus one byte (1073741823), so the result never falls below it,
			// even when every drive fails or reports less.
			size = 1024*1024*1024 - 1;
			try
			{
				foreach (var drive in DriveInfo.GetDrives())
				{
					try
					{
						// Drives that are not ready are skipped; a drive that throws is logged and
						// skipped.
						if (drive != null && drive.IsReady)
						{
							size = Math.Max(size, drive.AvailableFreeSpace);
						}
					}
					catch (Exception ex)
					{
						try { MyDebug.LogMessage(LogType.Storage, String.Format("Exception e:[[{0}]] while reading drive:{1} in FM_SF.getAvailableSpace", ex.Message, drive)); }
						catch (Exception e2) { MyDebug.LogMessage(LogType.Storage, "Exception 2 e:[[" + ex.Message + "]] e2 :[[" + e2.Message + "]] while reading a drive in FM_SF.getAvailableSpace"); }
					}
				}
			}
			catch (Exception ex3)
			{
				MyDebug.LogMessage(LogType.Storage, "Exception 3 e3:[[" + ex3.Message + "]] while reading drives in FM_SF.getAvailableSpace");
			}
			return size;
		}

		public override bool Empty()
		{
			// True only when GetDirs(".") and the parameterless GetFiles() both return no entries.
			return this.GetDirs(".").Length == 0 && this.GetFiles().Length == 0;
		}

		/// <summary>
		/// Deletes the files of the folder itself (GetFiles()) whose name is not in
		/// paths_to_exclude; subfolders are left alone.
		/// </summary>
		public override void CleanUp(string[] paths_to_exclude)
		{
			foreach (var file in GetFiles())
			{
				// Names are matched exactly as GetFiles returns them; a null exclusion list
				// deletes every file.
				if (paths_to_exclude != null && paths_to_exclude.Contains(file))
					continue;
				DeleteFile(file);
			}
		}
	}
}
