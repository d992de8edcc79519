/*
 * Wraps a mountable save storage around the folder-based file manager, mounting on demand before
 * each file operation and unmounting once no opened streams remain. Public operations call
 * MountIfRequired, which mounts read-only or for writing and remounts when a write is requested
 * while the storage is mounted read-only. Streams handed out are tracked through weak references,
 * and refreshConnectedStreams prunes the closed ones. It then unmounts either at once, as after
 * EndStorageAccess, or on every 120th call counted from the last mount. File sizes and write times
 * are cached per path, seeded at construction and patched by writes, copies, moves and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Storage
{
	public abstract class FileManager_CachedStorageFolder : FileManager_StorageFolder
	{
		public static string game_name = "Unnamed";

		/// <summary>
		/// Static, so it holds the thread id captured by the most recently constructed instance;
		/// IsMainThread compares the current id against it.
		/// </summary>
		static int mainThreadId;
		/// <summary>
		/// Keyed by whatever path the caller or the folder walker passed; writes, copies, moves and
		/// deletes update entries under the resolved getWinPath form.
		/// </summary>
		Dictionary<string, DateTimeOffset> cached_write_times = new Dictionary<string, DateTimeOffset>();
		Dictionary<string, long> cached_file_sizes = new Dictionary<string, long>();
		/// <summary>
		/// Record of one handed-out stream; the weak reference lets a stream that is dropped
		/// without being closed be collected, after which its entry is pruned.
		/// </summary>
		protected class ConnectedStream
		{
			public int age;
			public WeakReference reference;
			public string method;

			public ConnectedStream(Stream stream, string method)
			{
				this.reference = new WeakReference(stream);
				this.method = method;
			}

			public bool IsAlive { get { return reference.IsAlive; } }
		}
		protected List<ConnectedStream> connectedStreams = new List<ConnectedStream>();

		/// <summary>
		/// Check if Save file is currently mounted. Method needs to be implemented by the different Save Solutions.
		/// </summary>
		protected abstract bool Mounted { get; }

		/// <summary>
		/// Unmounts directory. Method needs to be implemented by the different Save Solutions.
		/// </summary>
		/// <param name="backup"></param>
		protected abstract void Unmount(bool backup);
		
		/// <summary>
		/// Returns Error Message in a failed mounting process. Method needs to be implemented by the different Save Solutions.
		/// </summary>
		protected abstract string MountFailure { get;}
		
		/// <summary>
		/// Returns mounting point. Method needs to be implemented by the different Save Solutions.
		/// </summary>
		protected abstract string MountPoint{get;}

		public static bool IsMainThread{get{return PELRILOR.Base.TaskSupport.CurrentId == mainThreadId;}}

		public FileManager_CachedStorageFolder(string name, string base_folder, bool is_cloud)
			: base(base_folder,is_cloud)
		{
			mainThreadId = PELRILOR.Base.TaskSupport.CurrentId;
			game_name = name;
			connectedStreams = new List<ConnectedStream>();
			// The storage is mounted once to walk the base folder and seed both caches with every
			// file's size and write time, then unmounted; Initialized stays unset when the mount
			// reports failure.
			bool result = Mount(false);
			if (result)
			{
				DirectoryRecursiveActionFiles(getWinPath(base_folder), delegate(string f)
					{
						string path = getWinPath(f);
						// The base accessors are called so the values are read from the file
						// system, not through the caching overrides.
						cached_file_sizes[f] = base.GetFileSize(f);
						cached_write_times[f] = base.GetLastWriteTime(f);
						MyDebug.WriteLine(f + " " + cached_file_sizes[f].ToString(), MyDebug.LogFlags.General);
					});
				Unmount(false);
				this.Initialized = true;

			}
		}
		bool activeSaveForReadOnly;
		/// <summary>
		/// True only while mounted for writing; a read-only mount reports false.
		/// </summary>
		public bool Writing { get { return this.Mounted && !activeSaveForReadOnly; } }

		public override DateTimeOffset GetLastWriteTime(string filename)
		{
			DateTimeOffset last_write_time = DateTimeOffset.MinValue;
			// On a miss the storage is mounted read-only and the file's time is read and stored
			// under the name as given; the returned value still comes from the base accessor.
			if (!cached_write_times.TryGetValue(filename, out last_write_time))
			{
				MountIfRequired(false);
				last_write_time = File.GetLastWriteTime(getWinPath(filename));
				cached_write_times[filename] = last_write_time;
			}
			return base.GetLastWriteTime(filename);
		}

		public override long GetFileSize(string filename)
		{
			long file_size = 0;
			// A cache hit answers without mounting; a miss mounts read-only and reads the size
			// from disk through the base accessor.
			if (!cached_file_sizes.TryGetValue(filename, out file_size))
			{
				MountIfRequired(false);
				file_size = base.GetFileSize(filename);
				cached_file_sizes[filename] = file_size;
			}
			return file_size;
		}

		int debug_counter;
		public bool backup_requested = false;

		/// <summary>
		/// Called repeatedly while mounted; each call prunes closed streams and advances the
		/// counter, so after 120 calls with no MountIfRequired in between, the storage is unmounted
		/// if no stream is still open.
		/// </summary>
		public override void Update()
		{
			if (!Mounted)
				return;
			refreshConnectedStreams(false);
		}

		public override void OnGameDeactivated()
		{
			base.OnGameDeactivated();
			
			UnmountForLongInactivity();
		}

		/// <summary>
		/// Gives open streams up to ten rounds of 10 ms to close, each round unmounting at once if
		/// none remain; if still mounted after that, the storage is unmounted anyway with the
		/// pending backup request.
		/// </summary>
		public void UnmountForLongInactivity()
		{
			if (Mounted)
			{
				for (int i = 10; Mounted && i > 0; --i)
				{
					refreshConnectedStreams(true);
					TaskSupport.Sleep(10);
				}
				if (Mounted)
				{
					Unmount(backup_requested);
					backup_requested = false;
				}
			}
		}

		public override void BeginStorageAccess(StorageAccessRequest request_id, bool for_writing)
		{
			MyDebug.WriteLine(String.Format("BeginStorageAccess({0},{1})", request_id, for_writing), MyDebug.LogFlags.General);
			MountIfRequired(for_writing);
			base.BeginStorageAccess(request_id, for_writing);
		}

		public override void EndStorageAccess(StorageAccessRequest request_id, bool backup)
		{
			MyDebug.WriteLine(String.Format("EndStorageAccess({0},{1})", request_id, backup),MyDebug.LogFlags.General);
			base.EndStorageAccess(request_id, backup);
			// The backup request is sticky: it accumulates over accesses and is only consumed, and
			// reset, by the next unmount.
			backup_requested = backup_requested || backup;
			refreshConnectedStreams(true);
		}

		private void refreshConnectedStreams(bool immediate_unmount)
		{
			if (connectedStreams.Count > 0)
			{
				int old_count = connectedStreams.Count;
				connectedStreams.RemoveAll(x =>
				{
					// Drops entries whose stream was collected or can neither read nor write. A closed
					// stream reports both false, so closing counts as disconnecting.
					var s = x.reference.Target as Stream;
					return s == null || !(s.CanRead || s.CanWrite);
				}
				);
			}
			// Counts modulo 120 from the zero set by Mount and MountIfRequired; after a mount, the
			// 120th call here brings it back to 0 and triggers the idle unmount check.
			debug_counter = (debug_counter + 1)%120;
			if (immediate_unmount || debug_counter == 0)
			{
				// Unmounting is skipped while any tracked stream is still open.
				if (connectedStreams.Count == 0)
				{
					Unmount(backup_requested);
					backup_requested = false;
				}
			}
		}

		protected virtual bool Mount(bool for_writing)
		{
			debug_counter = 0;
			return true;
		}

		public DateTimeOffset timeNow { get { return DateTimeOffset.Now; } }
		/// <summary>
		/// Tracks the stream with the caller's description; the weak reference does not keep the
		/// stream alive.
		/// </summary>
		void ConnectStream(Stream stream, string caller)
		{
			connectedStreams.Add(new ConnectedStream(stream, caller));
		}

		public override Stream OpenStreamRead(string name)
		{
			MountIfRequired(false);
			Stream stream = base.OpenStreamRead(name);
			ConnectStream(stream, String.Format("OpenStreamRead {0}", name));
			return stream;
		}

		public override Stream OpenStreamWrite(string relative_name, FileMode mode)
		{
			// Mounting for writing remounts if the storage is currently mounted read-only.
			MountIfRequired(true);
			Stream stream = null;
			var path = getWinPath(relative_name);
			var directoryName = Path.GetDirectoryName(path);
			if (directoryName != null && directoryName.Length > 0 && !DirectoryExists(directoryName))
			{
				CreateDirectory(directoryName);
			}
			// Any mode other than Append opens with Create, which truncates an existing file.
			if (mode == FileMode.Append)
			{
				stream = File.Open(path, FileMode.Append, FileAccess.Write);
				ConnectStream(stream, "OpenStreamWriteAppend");
			}
			else
			{
				stream = File.Open(path, FileMode.Create, FileAccess.Write);
				ConnectStream(stream, String.Format("OpenStreamWriteCreate {0}", relative_name));
			}
			// The write time is recorded and the cached size is dropped, so the next GetFileSize
			// reads it from disk.
			cached_write_times[path] = timeNow;
			cached_file_sizes.Remove(path);
			return stream;
		}

		protected void MountIfRequired(bool requestForWrite)
		{
			debug_counter = 0;
			// mounting changed, will try to remount for writing, anyway try to umount before
			if (Mounted && requestForWrite && activeSaveForReadOnly)
			{
				refreshConnectedStreams(false);
				if (this.connectedStreams.Count > 0)
				{
					// Streams still open from the read-only mount stop being tracked here, so they
					// no longer hold off the unmount and the remount for writing.
					this.connectedStreams.Clear();
				}
				this.Unmount(false);
				activeSaveForReadOnly = false;
			}
			if (!Mounted)
			{
				var result = Mount(requestForWrite);
				// A failed Mount is tolerated only if the storage ended up mounted anyway;
				// otherwise the subclass's failure message is thrown.
				if (!result && !Mounted)
					throw new Exception(MountFailure);
				// Records whether this mount is read-only, so a later write request knows it must
				// remount.
				activeSaveForReadOnly = !requestForWrite;
			}
		}

		public override string getWinPath(string path)
		{
			// Resolving a path mounts the storage, so even plain path lookups need a successful
			// mount.
			MountIfRequired(false);
			if (!Mounted)
				throw new Exception(MountFailure);
			// Paths already under MountPoint pass through; a path missing only its leading
			// character gets it restored, e.g. with MountPoint "/mnt", "mnt/a.dat" becomes
			// "/mnt/a.dat"; anything else is placed under MountPoint and base_folder.
			if (!path.StartsWith(MountPoint))
			{
				if (path.StartsWith(MountPoint.Substring(1)))
					path = MountPoint.Remove(1) + path;
				else
					path = Path.Combine(this.MountPoint, base_folder, path);
			}
			// Every "./" occurrence is stripped, not only a leading one.
			path = path.Replace("./", "");
			return path;
		}

		public override string[] GetDirs(string name)
		{
			MountIfRequired(false);
			return base.GetDirs(name);
		}

		public override string[] GetSubfolders(string name, bool recursive)
		{
			MountIfRequired(false);
			return base.GetSubfolders(name, recursive);
		}

		public override string[] GetFiles(string path, string pattern, bool recursive)
		{
			MountIfRequired(false);
			return base.GetFiles(path, pattern, recursive);
		}

		public override void CleanUp(string[] paths_to_skip)
		{
			base.CleanUp(paths_to_skip);
		}

		public override bool FileExists(string filename)
		{
			MountIfRequired(false);
			return base.FileExists(filename);
		}

		public override bool DirectoryExists(string directoryName)
		{
			// Blank names and names ending in a colon are reported as existing without mounting.
			if (string.IsNullOrWhiteSpace(directoryName) || directoryName.EndsWith(":"))
			{
				return true;
			}
			else
			{
				MountIfRequired(false);
				return base.DirectoryExists(directoryName);
			}
		}

		public override bool DeleteFile(string target_filename)
		{
			MountIfRequired(true);
			var result = base.DeleteFile(target_filename);
			// Cache entries are removed under the resolved path, after the base delete has run.
			var winpath = getWinPath(target_filename);
			if (cached_write_times.ContainsKey(winpath))
			{
				cached_write_times.Remove(winpath);
			}
			if (cached_file_sizes.ContainsKey(winpath))
			{
				cached_file_sizes.Remove(winpath);
			}
			return result;
		}

		public override IOResult DeleteDirectory(string dirname)
		{
			// The existence check runs before the write mount, so a missing directory returns
			// InvalidReference without remounting for writing.
			if (!DirectoryExists(dirname))
			{
				return IOResult.InvalidReference;
			}
			MountIfRequired(true);
			// Files are deleted one at a time through DeleteFile so their cache entries are purged
			// before the base class removes the tree.
			DirectoryRecursiveActionFiles(getWinPath(dirname), delegate(string x)
				{
					DeleteFile(x);
				});
			return base.DeleteDirectory(dirname);
		}

		public override void CreateDirectory(string directoryName)
		{
			MountIfRequired(true);
			base.CreateDirectory(directoryName);
		}

		public override void CopyFile(string source, string target)
		{
			MountIfRequired(true);
			base.CopyFile(source, target);
			var winpath = getWinPath(target);
			cached_write_times[winpath] = timeNow;
			// The size is dropped rather than computed, so the next GetFileSize reads it from
			// disk.
			cached_file_sizes.Remove(winpath);
		}

		public override void FileMove(string original_filename, string backup_name)
		{
			MountIfRequired(true);
			base.FileMove(original_filename, backup_name);
			var original_winpath = getWinPath(original_filename);
			var backup_winpath = getWinPath(backup_name);
			if (cached_write_times.ContainsKey(original_winpath))
			{
				cached_write_times.Remove(original_winpath);
			}
			if (cached_file_sizes.ContainsKey(original_winpath))
			{
				cached_file_sizes.Remove(original_winpath);
			}
			// Only the write time is recorded for the new name; its size is read from disk on the
			// next GetFileSize.
			cached_write_times[backup_winpath] = timeNow;
		}

		public override void RenameDirectory(string original_foldername, string backup_foldername)
		{
			MountIfRequired(true);
			base.RenameDirectory(original_foldername, backup_foldername);
		}

		public override long getAvailableSpace()
		{
			MountIfRequired(false);
			return base.getAvailableSpace();
		}
	}
}
