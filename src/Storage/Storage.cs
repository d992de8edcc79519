/*
 * Provides file storage and zip packing for the rest of the program. FileManager is an abstract
 * store: subclasses supply primitives such as OpenStreamRead, OpenStreamWrite, FileExists and
 * DeleteFile, and the base class builds on them for whole-file reads and writes, binary
 * serialization, split and merge into numbered parts, rotating "_bk_N" backups, a lock file and
 * moving files to another store. ZipManager_SharpZipLib sends all of its file access through the
 * FileManager given to its constructor, so archive paths are relative to that store. A handle from
 * Open is passed to getFile and later to Close. SaveException carries a storage error type, a
 * backup flag and a block count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using SharpZipLib = ICSharpCode.SharpZipLib.Zip;
using Stream = System.IO.Stream;
using PELRILOR.Base;

namespace PELRILOR.Storage
{
    /// <summary>
    /// Zip operations built on SharpZipLib; every archive or file path is opened through the
    /// inherited fileManager rather than the file system directly.
    /// </summary>
    public class ZipManager_SharpZipLib : ZipManager
    {
        /// <summary>
        /// Passes the FileManager to the base class; the methods below reach the store through the
        /// inherited fileManager member.
        /// </summary>
        public ZipManager_SharpZipLib(FileManager fileManager)
            : base(fileManager)
        {
        }

        /// <summary>
        /// Opens the archive, sums the uncompressed Size of every entry, directory entries
        /// included, and lists each entry name in content. An empty archive gives 0 and an empty
        /// list. content is assigned before the try, so if reading fails the caller's list holds
        /// the names gathered so far and the exception goes up to the caller.
        /// </summary>
        public override long getExtractedSize(string archiveFilenameIn, out List<string> content)
        {
            content = new List<string>();
            Stream fs = null;
            SharpZipLib.ZipFile zf = null;
            try
            {
                fs = fileManager.OpenStreamRead(archiveFilenameIn);
                zf = new SharpZipLib.ZipFile(fs);
                long s = 0;
                foreach (SharpZipLib.ZipEntry zipEntry in zf)
                {
                    s += zipEntry.Size;
                    content.Add(zipEntry.Name);
                }
                return s;
            }
            catch (System.Exception exc)
            {
                throw exc;
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

        /// <summary>
        /// Unpacks every file entry of the archive in fs into the store and reports progress in
        /// longOperationState: 0 at the start, the fraction of bytes written while running, 1 on
        /// success and -1 on failure. Exceptions are logged and not rethrown, so callers learn the
        /// outcome only from longOperationState. ignore_files is matched against the bare file
        /// name, so a listed name is skipped in every folder. fs is closed at the end because
        /// ownership is handed to the ZipFile.
        /// </summary>
        public override void extractFile(Stream fs, string overrideRoot, List<string> ignore_files)
        {
            longOperationState = 0;
            SharpZipLib.ZipFile zf = null;
            try
            {
                zf = new SharpZipLib.ZipFile(fs);

                // First pass: total size of the entries not ignored, used as the denominator of
                // the progress fraction.
                long real_size = 0;
                foreach (SharpZipLib.ZipEntry zipEntry in zf)
                {
                    if (ignore_files == null || !ignore_files.Contains(Path.GetFileName(zipEntry.Name)))
                        real_size += zipEntry.Size;
                }

                long actual_size = 0;
                // Second pass writes the data; it also skips directories and entries that fail the
                // root check, so the fraction can stay below 1 until the final assignment after
                // the loop.
                foreach (SharpZipLib.ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        // Ignore directories
                        continue;
                    }

                    if (ignore_files != null && ignore_files.Contains(Path.GetFileName(zipEntry.Name)))
                        continue;


                    // Normalizes separators so the split and the root check below treat archive
                    // names written with either slash the same way.
                    string entryFileName = zipEntry.Name.Replace("\\", "/");

                    if (overrideRoot != null)
                    {
                        // An entry at the archive top level has an empty directory, so args is
                        // empty here and the entry name is kept as it is.
                        string dir = Path.GetDirectoryName(entryFileName);
                        // Splits on both separators because Path.GetDirectoryName may return the
                        // directory with the platform separator instead of "/".
                        string[] args = dir.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

                        // Swaps the first directory segment for overrideRoot, e.g.
                        // "data/maps/x.bin" with overrideRoot "save1" becomes "save1/maps/x.bin".
                        // Only the first segment is changed; deeper folders keep their names.
                        if (args.Length > 0)
                        {
                            // Locates the first segment inside dir so any text before it, such as
                            // a leading separator, is kept when the segment is replaced.
                            int first = dir.IndexOf(args[0], StringComparison.Ordinal);
                            entryFileName = Path.Combine(dir.Substring(0, first) + overrideRoot + dir.Substring(first + args[0].Length), Path.GetFileName(entryFileName));
                        }
                    }

                    // Checked after the root override so the final path is tested; a rooted name
                    // or one whose ".." climbs above the root is logged and skipped while the
                    // other entries are still extracted.
                    if (!StaysInsideRoot(entryFileName))
                    {
                        MyDebug.WriteLine("Skipping zip entry outside of extraction root: " + zipEntry.Name, MyDebug.LogFlags.General);
                        continue;
                    }

                    // Get an input stream for the entry
                    Stream zipStream = zf.GetInputStream(zipEntry);

                    // Top-level entries have an empty directory, so no folder is created for them.
                    string d = Path.GetDirectoryName(entryFileName);
                    if (d.Length > 0 && !fileManager.DirectoryExists(d))
                        fileManager.CreateDirectory(d);

                    // Open an output stream for the file
                    using (Stream fsOut = fileManager.CreateFile(entryFileName))
                    {
                        // Transfer the data until there is no more data
                        zipStream.MyCopyTo(fsOut);
                    }
                    // Progress by bytes: with two kept files of 300 and 700 bytes, the state is
                    // 0.3 after the first and 1.0 after the second.
                    actual_size += zipEntry.Size;
                    longOperationState = (float)actual_size / real_size;
                }

                longOperationState = 1f;
            }
            catch (System.Exception exc)
            {
                MyDebug.WriteLine(exc.ToString(), MyDebug.LogFlags.General);
                // Marks failure; the partly written files stay in the store.
                longOperationState = -1;
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

        /// <summary>
        /// Returns true when a relative path never leaves its root. Empty or rooted paths are
        /// rejected. Each normal segment adds one level, "." adds none and ".." removes one, and
        /// the path fails as soon as the depth drops below zero. For example "a/./b" ends at depth
        /// 2 and passes, while "a/../../x" goes 1, 0, -1 and fails at the second "..".
        /// </summary>
        private static bool StaysInsideRoot(string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
                return false;
            int depth = 0;
            foreach (var part in relativePath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "..")
                {
                    if (--depth < 0)
                        return false;
                }
                else if (part != ".")
                {
                    depth++;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a new archive to filename holding the given files and folders at compression
        /// level 3. Ownership is set before Close, so closing the zip stream also closes the
        /// created file.
        /// </summary>
        public override void packFolders(string filename, List<string> folder_names, bool recursive)
        {
            Stream ofs = fileManager.CreateFile(filename);
            var zipStream = new SharpZipLib.ZipOutputStream(ofs);

            zipStream.SetLevel(3); //compression level

            CompressFolders(folder_names, zipStream, recursive);
            zipStream.IsStreamOwner = true;
            zipStream.Close();
        }

        /// <summary>
        /// Packs each (name, bytes) pair as one entry into a caller-owned stream. IsStreamOwner is
        /// false, so Close finishes the archive but leaves destination_stream open for the caller
        /// to rewind, read or dispose.
        /// </summary>
        public override void packBytesToStream(Tuple<string, byte[]>[] containers, Stream destination_stream)
        {
            var zipStream = new SharpZipLib.ZipOutputStream(destination_stream);
            zipStream.SetLevel(3); //compression level

            foreach (var container in containers) {
                AddBytes(zipStream, container.Item1, container.Item2);

            }

            zipStream.IsStreamOwner = false;
            zipStream.Close();
            
        }

		/// <summary>
		/// Creates zip_filename with one entry holding file_name. The entry name keeps only the
		/// file name, so the source folder is not stored in the archive.
		/// </summary>
		public override void packFile(string zip_filename, string file_name)
		{
            Stream ofs = fileManager.CreateFile(zip_filename);
            var zipStream = new SharpZipLib.ZipOutputStream(ofs);

            zipStream.SetLevel(3); //compression level

            String entryName = file_name; 

            entryName = SharpZipLib.ZipEntry.CleanName(Path.GetFileName(entryName));

            var newEntry = new SharpZipLib.ZipEntry (entryName);
            newEntry.DateTime = fileManager.GetLastWriteTime(zip_filename).LocalDateTime;

            // Writes the entry without Zip64 extensions, so it uses the classic zip size limits.
            zipStream.UseZip64 = SharpZipLib.UseZip64.Off; 
            zipStream.PutNextEntry(newEntry);

            using (var fileStream = fileManager.OpenStreamRead(file_name))
            {
                // Copies the source file into the open entry; CloseEntry then finishes it before
                // the archive is closed.
                fileStream.CopyTo(zipStream);
            }
            zipStream.CloseEntry();
            
            zipStream.IsStreamOwner = true;
            zipStream.Close();
		}

		/// <summary>
		/// Same as the three-argument overload with recursive set to false.
		/// </summary>
		private void CompressFolders(List<string> folder_names, SharpZipLib.ZipOutputStream zipStream)
		{
			CompressFolders(folder_names, zipStream, false);
		}

        /// <summary>
        /// Each name that is an existing file becomes one entry; any other name is handled as a
        /// folder. A name that is neither is skipped silently by the DirectoryExists check in
        /// AddFolder.
        /// </summary>
        private void CompressFolders(List<string> folder_names, SharpZipLib.ZipOutputStream zipStream, bool recursive)
		{
			foreach (var folder in folder_names)
			{
                //patch containing only a file
                if (fileManager.FileExists(folder))
                {
                    AddFile(zipStream,folder);
                    continue;
                }
                AddFolder(zipStream, folder, recursive);
			}
		}

		/// <summary>
		/// Adds one store file as an entry. The entry name is the SharpZipLib-cleaned form of the
		/// given path, which turns backslashes into forward slashes and drops a drive or leading
		/// slash, so folder structure is kept inside the archive.
		/// </summary>
		private void AddFile (SharpZipLib.ZipOutputStream zipStream, String filename)
		{
			String entryName = filename; 

			entryName = SharpZipLib.ZipEntry.CleanName (entryName);

			SharpZipLib.ZipEntry newEntry = new SharpZipLib.ZipEntry (entryName);
            // The entry timestamp is the source file's last write time converted to local time.
            newEntry.DateTime = fileManager.GetLastWriteTime(filename).LocalDateTime;

            zipStream.UseZip64 = SharpZipLib.UseZip64.Off; 
            zipStream.PutNextEntry (newEntry);

            using (var fileStream = fileManager.OpenStreamRead(entryName))
            {
				fileStream.CopyTo (zipStream);
			}
			zipStream.CloseEntry ();
		}

        /// <summary>
        /// Adds an in-memory byte array as one entry stamped with the current time; the whole array
        /// is written in a single call.
        /// </summary>
        private void AddBytes(SharpZipLib.ZipOutputStream zipStream, String name, byte[] bytes)
        {
            String entryName = name;
            entryName = SharpZipLib.ZipEntry.CleanName(entryName);
            SharpZipLib.ZipEntry newEntry = new SharpZipLib.ZipEntry(entryName);
            newEntry.DateTime = DateTime.Now;
            zipStream.UseZip64 = SharpZipLib.UseZip64.Off;
            zipStream.PutNextEntry(newEntry);

            zipStream.Write(bytes, 0, bytes.Length);

            zipStream.CloseEntry();
        }
        
        /// <summary>
        /// Adds the files directly inside folder, then, if recursive is set, the files of each
        /// subfolder returned by GetSubfolders. Those subfolders are added with recursive false, so
        /// the depth reached depends on the list GetSubfolders returns rather than on recursion
        /// here. A missing folder adds nothing.
        /// </summary>
        private void AddFolder (SharpZipLib.ZipOutputStream zipStream, String folder, bool recursive)
		{
			if (!fileManager.DirectoryExists(folder))
				return;

            var files = fileManager.GetFiles(folder, "*.*", false);
			foreach (String filename in files)
			{			
				// Joins with a backslash; CleanName in AddFile turns it into "/" for the entry
				// name.
				AddFile (zipStream, folder + "\\" + filename);
			}

            if (recursive)
            {
                var subfolders = fileManager.GetSubfolders(folder, recursive);
	            foreach (var path in subfolders)
	            {
            		AddFolder (zipStream, Path.Combine (folder, path), false);
				}
            }
                
		}




        /// <summary>
        /// Opens an archive and returns the SharpZipLib ZipFile as an untyped handle for getFile
        /// and Close. With keepinmemory the whole file is copied into a MemoryStream and the store
        /// stream is closed at once; the int cast limits this to files whose length fits in an int.
        /// Otherwise the store stream stays open until the handle is closed.
        /// </summary>
        public override object Open(string packed_file_path, bool keepinmemory)
        {
            if (keepinmemory)
            {
                SharpZipLib.ZipFile zf;
                using (var myfile = fileManager.OpenStreamRead(packed_file_path))
                {
                    MemoryStream inmemstream = new MemoryStream((int)myfile.Length);
                    myfile.CopyTo(inmemstream);
                    inmemstream.Position = 0;
                    zf = new SharpZipLib.ZipFile(inmemstream);
                    return zf;//this handle holds a reference to inmemstream so GC is not collecting it
                }
            }

            Stream zipFileStream = fileManager.OpenStreamRead(packed_file_path);
            return new SharpZipLib.ZipFile(zipFileStream);
        }

        /// <summary>
        /// Closes a handle from Open. close_underlying_stream decides whether the stream under the
        /// archive is closed too; a null handle does nothing, and a handle of another type fails at
        /// the cast.
        /// </summary>
        public override void Close(object genericZipFile, bool close_underlying_stream)
        {
            var zf = (SharpZipLib.ZipFile)genericZipFile;
            if (zf != null)
            {
                zf.IsStreamOwner = close_underlying_stream;
                zf.Close();
            }
        }

        /// <summary>
        /// Looks up an entry by its name in the archive and returns a stream over its uncompressed
        /// data, or null if there is no such entry. The stream reads through the shared handle, so
        /// it should be used before that handle is closed.
        /// </summary>
        public override Stream getFile(object genericZipFile, string internal_file)
        {
            var zf = (SharpZipLib.ZipFile)genericZipFile;
            var entry = zf.GetEntry(internal_file);
            if (entry == null)
            {
                return null;
            }
            return zf.GetInputStream(entry);
        }

        /// <summary>
        /// Always false for this zip manager.
        /// </summary>
        internal override bool stream_supports_length
        {
		    get 
		    {
			    return false;
		    }
	    }
    }    
    

 

    /// <summary>
    /// Abstract file store. Subclasses implement the primitive operations (open, exists, delete,
    /// move, list, free space), and every concrete helper here is built only from those primitives,
    /// so it works with any store.
    /// </summary>
    public abstract class FileManager
    {
        /// <summary>
        /// Which kind of store a file manager writes to.
        /// </summary>
        public enum SaveMethod
        {
            NOTSET,
            STORAGEFOLDER
        }

        bool _initialized = false;

        /// <summary>
        /// Setting this to true also sets Initializing to false; Initializing starts true, so it
        /// stays true until a subclass marks the manager initialized.
        /// </summary>
        public bool Initialized
        {
            get { return _initialized; }
            protected set {
                _initialized = value;
                if (_initialized)
                    Initializing = false;
            }
        }

        public bool Initializing { get; protected set; } = true;

        /// <summary>
        /// Stays NOTSET until a subclass assigns a save method.
        /// </summary>
        SaveMethod _saveMethod = SaveMethod.NOTSET;
        public SaveMethod saveMethod { get { return _saveMethod; } protected set { _saveMethod = value; } }

        /// <summary>
        /// Cached text of "lock.lok"; read and written by the Lock property.
        /// </summary>
        public string _lock;
        /// <summary>
        /// Holds the exception swallowed by the last failed tryReadFromFile.
        /// </summary>
        public Exception last_managed_exception;

        /// <summary>
        /// Shared by all FileManager instances; each pooled MemoryStream starts with a capacity of
        /// 131072 bytes and is used by readFromFile to buffer a whole file.
        /// </summary>
        private static ConcurrentObjectPool<MemoryStream> memoryStreamPool = new ConcurrentObjectPool<MemoryStream>(() => new MemoryStream(131072));

        public FileManager()
        {

        }
        public abstract bool stream_supports_length { get; }
        public virtual void Update()
        {

        }

        public abstract Stream OpenStreamRead(string name);
        /// <summary>
        /// The reader wraps the open store stream, so disposing the reader is what closes the file.
        /// </summary>
        public BinaryReader OpenStreamBinaryRead(string name)
        {
            Stream ret = OpenStreamRead(name);
            return new BinaryReader(ret);
        }

        /// <summary>
        /// Reads the whole file into memory first, so the file is closed and the reader works on a
        /// seekable in-memory copy.
        /// </summary>
        public BinaryReader OpenStreamBinaryReadMemory(string name)
        {
            MemoryStream ret = CopyStreamToMemory(name);
            return new BinaryReader(ret);
        }

        /// <summary>
        /// Copies a whole file into a new MemoryStream and rewinds it to position 0. The buffer is
        /// presized from Length only when stream_supports_length says the store's streams report
        /// it; otherwise it grows while copying.
        /// </summary>
        public MemoryStream CopyStreamToMemory(string name)
        {
            MemoryStream ret = null; 
            using (Stream fileStream = OpenStreamRead(name))
            {
                if (stream_supports_length)
                {
                    ret = new MemoryStream((int)fileStream.Length);
                }
                else
                {
                    ret = new MemoryStream();
                }

                fileStream.CopyTo(ret, StorageSettings.FileStreamBufferSizeRead);
            }
            ret.Position = 0;
            return ret;
        }

        /// <summary>
        /// Creates the parent directory if needed, then copies stream from its current position to
        /// the end into a newly created file. It returns true whenever it completes; failures
        /// surface as exceptions.
        /// </summary>
        public virtual bool FileFromStream(string relative_filename, Stream stream)
        {
            if (!DirectoryExists(Path.GetDirectoryName(relative_filename)))
                CreateDirectory(Path.GetDirectoryName(relative_filename));

            using(var fs = CreateFile(relative_filename)){                
                stream.CopyTo(fs, StorageSettings.FileStreamBufferSizeWrite);
            }
            return true;

        }

        public abstract Stream OpenStreamWrite(string name, FileMode mode);
        /// <summary>
        /// FileMode.Create replaces any existing file with an empty one before writing.
        /// </summary>
        public Stream OpenStreamWrite(string name)
        {
            return OpenStreamWrite(name, FileMode.Create);
        }
        /// <summary>
        /// Virtual so a subclass can change how new files are made; by default it is the same as
        /// OpenStreamWrite with FileMode.Create.
        /// </summary>
        public virtual Stream CreateFile(string name)
        {
            return OpenStreamWrite(name, FileMode.Create);
        }
        public BinaryWriter OpenStreamBinaryWrite(string name)
        {
            Stream ret = OpenStreamWrite(name);
            return new BinaryWriter(ret);
        }

        public abstract string[] GetDirs(string name);        
        /// <summary>
        /// Lists the directories matching "*".
        /// </summary>
        public string[] GetDirs()
        {
            return GetDirs("*");
        }
        public abstract string[] GetSubfolders(string name, bool recursive);
        public int GetSubfoldersCount(string name, bool recursive)
        {
            return GetSubfolders(name, recursive).Length;
        }

        public abstract String[] GetFiles(String path, String pattern, bool recursive);
        /// <summary>
        /// Lists the files directly in the store root ("." with "*"), without recursion.
        /// </summary>
        public String[] GetFiles()
        {
            return GetFiles(".", "*", false);
        }
        public String[] GetFiles(String path, String pattern)
        {
            return GetFiles(path, pattern, false);
        }

        public abstract string getWinPath(String path);
        public abstract string getLocalPath(String path);
        /// <summary>
        /// Delete every file that is not in paths_to_exclude and GetFiles()
        /// </summary>
        /// <param name="paths_to_exclude"></param>
        public abstract void CleanUp(string[] paths_to_exclude);

        /// <summary>
        /// Passing null means no paths are excluded.
        /// </summary>
        public void CleanUp()
        {
            CleanUp(null);
        }

        public virtual void OnGameActivated()
        {

        }

        public virtual void OnGameDeactivated()
        {

        }

        /// <summary>
        /// Non-throwing wrapper around readFromFile: on any exception it stores the exception in
        /// last_managed_exception, sets result to default(T) and returns false.
        /// </summary>
        public bool tryReadFromFile<T>(string name, out T result) where T : IBinarizable, new()
        {
            try
            {
                result = readFromFile<T>(name);
                return true;

            }
            catch (Exception exc)
            {
                last_managed_exception = exc;
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Deserializes a T from a file by copying the whole file into a pooled MemoryStream,
        /// rewinding it and letting T read itself with binary_read; the stream goes back to the
        /// pool afterwards.
        /// </summary>
        public T readFromFile<T>(string name) where T : IBinarizable, new()
        {
            T ret = new T();
            using (Stream stream = OpenStreamRead(name))
            {
                MemoryStream m = memoryStreamPool.Get();
                m.Position = 0;
                stream.MyCopyTo(m);
                m.Position = 0;
                BinaryReader reader = new BinaryReader(m);
                ret.binary_read(reader);

                memoryStreamPool.Return(m);
            }
            return ret;
        }

        /// <summary>
        /// Splits a file into parts of sizeOfAPart bytes named "&lt;name&gt;_part000", "_part001"
        /// and so on, and returns their names. A file shorter than one part is returned by its own
        /// name and no parts are written. For 2500 bytes with parts of 1000 the loop writes part000
        /// and part001, stops at position 2000 because 3000 is not below 2500, and the last 500
        /// bytes become part002. A missing file throws.
        /// </summary>
        public string[] split(string original_filename, int sizeOfAPart)
        {
            List<string> parts = new List<string>();

            byte[] buffer = new byte[sizeOfAPart];

            int part_counter = 0;
            string part_name;

            if (!FileExists(original_filename))
            {
                throw new Exception();
            }
            using (Stream instream = OpenStreamRead(original_filename))
            {
                if (instream.Length < sizeOfAPart)
                {
                    return new string[] { original_filename };
                }
                while (instream.Position + sizeOfAPart < instream.Length)
                {
                    instream.Read(buffer, 0, sizeOfAPart);

                    part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);

                    using (Stream partstream = CreateFile(part_name))
                    {
                        partstream.Write(buffer, 0, sizeOfAPart);
                    }
                    parts.Add(part_name);
                    part_counter++;
                }

                // Whatever the loop left, from 1 byte up to a full part, becomes the last part; a
                // file exactly one part long ends up as part000 alone.
                sizeOfAPart = (int)(instream.Length - instream.Position);
                if (sizeOfAPart > 0)
                {
                    //last bit
                    buffer = new byte[sizeOfAPart];
                    instream.Read(buffer, 0, sizeOfAPart);

                    part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);

                    using (Stream partstream = CreateFile(part_name))
                    {
                        partstream.Write(buffer, 0, sizeOfAPart);
                    }
                    parts.Add(part_name);


                }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Joins "&lt;name&gt;_part000", "_part001" and so on, in order, until the first missing
        /// number, into out_filename. The parts are written to out_filename + "_temp" first and
        /// then moved over out_filename, so an existing output is replaced only after all parts are
        /// copied. With no part000 the output is an empty file. deleteParts removes the same
        /// numbered sequence afterwards.
        /// </summary>
        public void merge(string original_filename, string out_filename, bool deleteParts)
        {

            int part_counter = 0;

            string temp = out_filename + "_temp";

            using (Stream writer = CreateFile(temp))
            {
                string part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);

                while (FileExists(part_name))
                {
                    using (Stream reader = OpenStreamRead(part_name))
                    {
                        reader.MyCopyTo(writer);
                    }
                    part_counter++;
                    part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);
                }
            }
            RenameFile(temp, out_filename, true);
            if (deleteParts)
            {
                part_counter = 0;
                string part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);
                while (FileExists(part_name))
                {
                    DeleteFile(part_name);
                    part_counter++;
                    part_name = String.Format("{0}_part{1:000}", original_filename, part_counter);
                }
            }
        }

        /// <summary>
        /// Gathers every file path reported under the store root, then, if filter is given, keeps
        /// those matching the file-search pattern through FindFilesPatternToRegex.
        /// </summary>
        public String[] GetAllFiles(string filter = null)
        {
            List<string> rootFiles = new List<string>();
            DirectoryRecursiveActionFiles(getWinPath(""), (rootfile) => { rootFiles.Add(rootfile); });

            string[] ret;
            if (filter != null)
            {
                ret = FindFilesPatternToRegex.FindFilesEmulator(filter, rootFiles) ;
            }
            else
            {
                ret = rootFiles.ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Text of the "lock.lok" file. Reading loads it once and caches it; an empty cache is
        /// re-read on each get because of the IsNullOrEmpty check. Setting deletes the old file and
        /// writes a new one only for non-empty text, so setting null or "" removes the lock.
        /// </summary>
        public string Lock
        {
            get
            {
                if (String.IsNullOrEmpty(_lock))
                {
                    if (FileExists("lock.lok"))
                        _lock = ReadAllText("lock.lok");
                    else
                        _lock = "";
                }
                return _lock;
            }
            set
            {
                _lock = value;
                if (FileExists("lock.lok"))
                    DeleteFile("lock.lok");
                if (!String.IsNullOrEmpty(_lock))
                {
                    WriteAllText("lock.lok", _lock);
                }
            }
        }

        /// <summary>
        /// Writes text with StreamWriter's default UTF-8 encoding, replacing any existing file;
        /// closing the writer also closes the store stream before the using block disposes it.
        /// </summary>
        public void WriteAllText(string path, string text)
        {

            using (Stream writer = OpenStreamWrite(path))
            {
                StreamWriter sw = new StreamWriter(writer);
                sw.Write(text);
                sw.Close();
            }
        }

        /// <summary>
        /// Writes the builder's content with StreamWriter's default encoding; virtual so a store
        /// can replace it.
        /// </summary>
        public virtual void WriteAllText(string path, StringBuilder sb)
        {
            using (var ms = OpenStreamWrite(path))
            using (var tw = new StreamWriter(ms))
            {
                tw.Write(sb);
            }
        }

        /// <summary>
        /// Reads the whole file as text; StreamReader uses UTF-8 unless the file starts with a byte
        /// order mark.
        /// </summary>
        public string ReadAllText(string path)
        {
            using (Stream reader = OpenStreamRead(path))
            {
                return new StreamReader(reader).ReadToEnd();
            }
        }

        /// <summary>
        /// Creates an empty "&lt;p&gt;.lock" marker file; OpenLock removes it.
        /// </summary>
        public void CloseLock(string p)
        {
            CreateFile(p + ".lock").Close();
        }

        public void OpenLock(string p)
        {
            DeleteFile(p + ".lock");
        }

        /// <summary>
        /// Deletes every directory matching "*" and then every root file. The first failure stops
        /// the remaining deletions and is logged, not thrown.
        /// </summary>
        public void DeleteAll()
        {
            try
            {
                foreach (var dir in GetDirs("*"))
                {
                    DeleteDirectory(dir);
                }
                foreach (var file in GetFiles())
                {
                    DeleteFile(file);
                }

            }
            catch (Exception e)
            {
                MyDebug.WriteLine(e);
            }
        }

        public void RenameFile(string original_filename, string backup_name)
        {
            RenameFile(original_filename, backup_name, false);
        }

        /// <summary>
        /// Moves original_filename to backup_name, creating the target folder first. With overwrite
        /// an existing target is deleted before the move. A missing source leaves everything
        /// unchanged apart from the created folder.
        /// </summary>
        public void RenameFile(string original_filename, string backup_name, bool overwrite)
        {
            if (!DirectoryExists(Path.GetDirectoryName(backup_name)))
                CreateDirectory(Path.GetDirectoryName(backup_name));
            if (FileExists(backup_name))
            {
                if (overwrite)
                    DeleteFile(backup_name);
            }
            if (FileExists(original_filename))
                FileMove(original_filename, backup_name);
        }

        public virtual void BeginStorageAccess (StorageAccessRequest request_id, bool for_writing) 
        {

        }

        public virtual void EndStorageAccess(StorageAccessRequest request_id, bool with_backup)
        {
            
        }

        /// <summary>
        /// Writes the whole MemoryStream to dirname/filename, creating dirname if needed; the
        /// stream is rewound first, so its current position does not matter.
        /// </summary>
        public void writeStreamToFile(string dirname, string filename, MemoryStream stream)
        {
            var path = Path.Combine(dirname, filename);
            if (!DirectoryExists(dirname))
            {
                CreateDirectory(dirname);
            }
            stream.Position = 0;
            using (var file_stream = OpenStreamWrite(path))
            {
                stream.MyCopyTo(file_stream);
            }
        }

        /// <summary>
        /// Serializes item into a MemoryStream that starts at 262144 bytes of capacity, then
        /// rewinds it and copies it into the file with the given buffer size.
        /// </summary>
        public void writeToFile(string name, IBinarizable item, int buffersize = -1)
        {
            using (Stream stream = OpenStreamWrite(name))
            {
                using (MemoryStream model = new MemoryStream(262144)) 
                {
                    BinaryWriter writer = new BinaryWriter(model);
                    item.binary_write(writer);

                    model.Position = 0;
                    model.MyCopyTo(stream, buffersize);
                }
            }
        }

        /// <summary>
        /// Writes the whole byte array to the file, replacing any existing content.
        /// </summary>
        public void writeBytesToFile(string name, byte[] item, int buffersize=-1)
        {
            using (Stream stream = OpenStreamWrite(name))
            {
                using (MemoryStream model = new MemoryStream(item))
                {
                    model.Position = 0;
                    model.MyCopyTo(stream, buffersize);
                }
            }
        }

        /// <summary>
        /// Returns the file's bytes; the buffer is presized from the stream's Length.
        /// </summary>
        public byte[] getBytes(string path)
        {
            using (Stream stream = OpenStreamRead(path)) 
            {
                using (MemoryStream ms = new MemoryStream((int)stream.Length))
                {
                    stream.MyCopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Deletes the backup folders "&lt;name&gt;_bk_N" from N = num_backups down to 0, that is
        /// num_backups + 1 folders; the live folder itself is kept.
        /// </summary>
        public void ClearBackupDirectories(string dirname_final, int num_backups)
        {
            for (int i = num_backups; i >= 0; i--) {
                string dirname_old = String.Format("{0}_bk_{1}",dirname_final, i);

                if (DirectoryExists(dirname_old)) {
                    DeleteDirectory(dirname_old);
                }
            }
        }

        /// <summary>
        /// Shifts backups up by one before a new save: with num_backups 2, bk_1 becomes bk_2
        /// (replacing an old bk_2), bk_0 becomes bk_1, and the live folder becomes bk_0. Working
        /// from the highest number down frees each target before it is used, and the oldest copy is
        /// dropped. The live folder no longer exists afterwards.
        /// </summary>
        public void RotateBackupFolders(string dirname_final, int num_backups)
        {
            for (int i = (num_backups); i > 0; i--)
            {
                string  dirname_old = String.Format("{0}_bk_{1}",dirname_final,i-1);

                if (DirectoryExists(dirname_old))
                {
                    string dirname_new = String.Format("{0}_bk_{1}", dirname_final, i);
                    if (DirectoryExists(dirname_new))
                    {
                        DeleteDirectory(dirname_new);
                        TaskSupport.Sleep(5);
                    }
                    RenameDirectory(dirname_old, dirname_new);
                    TaskSupport.Sleep(5);
                }
            }
            if (DirectoryExists(dirname_final))
            {
                RenameDirectory(dirname_final, dirname_final + "_bk_0");
                TaskSupport.Sleep(5);
            }
        }

        /// <summary>
        /// File version of RotateBackupFolders with the same "_bk_N" numbering and order;
        /// RenameFile also creates any missing target folder.
        /// </summary>
        public void RotateBackupFiles(string filename_final, int num_backups)
        {
            for (int i = (num_backups); i > 0; i--)
            {
                string filename_old = String.Format("{0}_bk_{1}", filename_final, i - 1);

                if (FileExists(filename_old))
                {
                    string filename_new = String.Format("{0}_bk_{1}", filename_final, i);
                    if (FileExists(filename_new))
                    {
                        DeleteFile(filename_new);
                        TaskSupport.Sleep(5);
                    }
                    RenameFile(filename_old, filename_new);
                    TaskSupport.Sleep(5);
                }
            }
            if (FileExists(filename_final))
            {
                RenameFile(filename_final, filename_final + "_bk_0");
                TaskSupport.Sleep(5);
            }
        }

        /// <summary>
        /// Directory actions
        /// </summary>
        protected abstract void DirectoryRecursiveActionFiles(string dirname, System.Action<string> par);
        protected abstract void DirectoryRecursiveActionDirs(string dirname, System.Action<string> par);

        public abstract bool DeleteFile(string target_filename);
        public abstract IOResult DeleteDirectory(string dirname);
        public abstract bool FileExists(string filename);

        public abstract bool DirectoryExists(string directoryName);
        public abstract void CreateDirectory(string directoryName);
        public abstract void FileMove(string source, string target);
        public abstract void CopyFile(string source, string target);
        public abstract DateTimeOffset GetLastWriteTime(string filename);
        public abstract long GetFileSize(string filename);

        public abstract void RenameDirectory(string original_foldername, string backup_foldername);

        public abstract long getAvailableSpace();

        public virtual void Dispose(bool disposing)
        {

        }

        public abstract bool Empty();

        /// <summary>
        /// Reads a whole file into a byte array without needing the stream's Length.
        /// </summary>
        internal byte[] ReadFile (string filename)
        {
            using (var ms = new MemoryStream ()) {                
                    using (var read = OpenStreamRead (filename)) {
                        read.CopyTo (ms);
                        return ms.ToArray();
                    }
                
            }
        }

        /// <summary>
        /// Moves every file, or those matching filter, from this store to fm2. All sizes are summed
        /// first and the transfer is refused with an IOException if fm2 has less free space. The
        /// first copy failure is logged and rethrown, which stops the transfer. A failed delete of
        /// the source is only logged as a warning.
        /// </summary>
        public void transferFilesTo(FileManager fm2, StreamWriter log, string filter = null)
        {

            string[] files = GetAllFiles(filter);
            long total_size = 0;
            foreach (string file_rel in files)
            {
                total_size += GetFileSize(file_rel);
            }
            long avail_space = fm2.getAvailableSpace();
            if (avail_space < total_size)
            {
                throw new IOException(
                    "The game needs to transfer game files to a new folder, but space is insufficient. "
                    +String.Format ("You need {0} mb more space in the Steam Library drive.", 1+(total_size-avail_space)/(1000*1000)));
            }

            foreach (string file_rel in files)
            {
                string file_old = getLocalPath(file_rel);
                string filename = Path.GetFileName(file_rel);                
                string folder = Path.GetDirectoryName(file_old);
                // Rebuilt from the folder of the local path plus the file name, so it is normally
                // the same local path as file_old, used in fm2.
                string file_new = Path.Combine(folder, filename);
                try{
                   
                    long size = GetFileSize(file_old); 
                    
                    if (fm2.FileExists(file_new))
                    {
                        // If the target is newer than the source, the source is copied to a
                        // "_isobackup" folder beside it and the target is left alone; otherwise
                        // the existing target is moved to that folder first and the source takes
                        // its place.
                        if (fm2.GetLastWriteTime(file_new) > GetLastWriteTime(file_old))
                        {
                            //newer file exists
                           folder = folder + "_isobackup";
                           file_new = Path.Combine(folder, filename);
                        }
                        else
                        {
                            fm2.RenameFile(file_new, Path.Combine(folder + "_isobackup", filename));
                        }
                    }

                    using (Stream fsin = OpenStreamRead(file_old))
                    {
                        using (Stream fsout = fm2.CreateFile(file_new))
                        {
                            fsin.MyCopyTo(fsout);
                        }
                    }

                    log.WriteLine("Success : copied " + file_old + " to " + file_new);

                }
                catch (Exception exc)
                {
                    string err = "Error : Could not copy " + file_old + " to " + file_new;
                    log.WriteLine(err);
                    log.WriteLine(exc);
                    throw new IOException(err,exc);
                    
                }
                try{
                    // Deleting the source after a successful copy makes each transfer a move.
                    DeleteFile(file_rel);
                    
                }catch(Exception exc){
                    string err = "Warning : Could not delete " + file_old;
                    log.WriteLine(err);
                    log.WriteLine(exc);

                }



            }

        }
    }

    /// <summary>
    /// Storage error that carries a SaveErrorType, whether a backup exists and a required block
    /// count. The single-argument constructor wraps an inner exception as Undefined; the
    /// three-argument one stores data as requiredBlocks and has no inner exception.
    /// </summary>
    public class SaveException : Exception
    {
        public SaveErrorType error;
        public bool is_backup_available;
        public ulong requiredBlocks;        
        public SaveException(Exception exc) : base("Exception during storage setup",exc)
        {
            error = SaveErrorType.Undefined;
        }
        public SaveException(SaveErrorType error, bool is_backup_available, ulong data)
        {
            this.error = error;
            this.is_backup_available = is_backup_available;
            this.requiredBlocks = data;        
        }

        public override string ToString()
        {
            // Puts the error fields before the base exception text.
            return String.Format("SaveError: {0}, BackupAvailable:{1}, BlocksRequired:{2}\n"+base.ToString(), error, is_backup_available, requiredBlocks);
        }
    }
}
