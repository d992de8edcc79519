/*
 * Gives code written against FileManager access to the files in a zip archive on disk. The
 * constructor opens the archive file, and AddZipFile indexes its entries by full path. FileExists
 * and OpenStreamRead look names up in that index, and getWinPath builds the expansion:/ paths that
 * HbContentManager passes to Song.FromUri. Dispose closes the underlying file.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

using Stream = System.IO.Stream;

namespace PELRILOR.Storage
{
    class FileManager_Zip : FileManager
    {
        /// <summary>
        /// The open archive and its file entries keyed by FullName; AddZipFile replaces both, and
        /// Dispose sets them to null.
        /// </summary>
        ZipArchive _zipFile;
        Dictionary<string, ZipArchiveEntry> _zipFileEntries;
        private string obb_path;
        private global::System.IO.FileStream stream;

        public FileManager_Zip(string filename)
        {
            obb_path = filename;
            // The file stays open for the manager's lifetime because entry streams read from it;
            // Dispose closes it.
            stream = System.IO.File.OpenRead(filename);
            AddZipFile(stream);
        }

        /// <summary>
        /// Reports no length support; HbContentManager copies each entry it opens into a
        /// MemoryStream.
        /// </summary>
        public override bool stream_supports_length
        {
            get
            {
                return false;
            }
        }

        public void AddZipFile(Stream stream)
        {
            // Replaces any earlier archive and index, so only the most recently added archive is
            // searched.
            _zipFile = new ZipArchive(stream);
            var entryName = _zipFile.Entries.ToList();

            _zipFileEntries = new Dictionary<string, ZipArchiveEntry>(entryName.Count);
            foreach (var name in entryName)
            {
                // Entries with a blank Name are folder entries such as Music/, and they are not
                // indexed.
                if (string.IsNullOrWhiteSpace(name.Name))
                    continue;

                // Add throws ArgumentException when two entries share a FullName, so such an
                // archive fails to load.
                _zipFileEntries.Add(name.FullName, name);
            }
        }

        public override void CleanUp(string[] paths_to_exclude)
        {
            throw new NotImplementedException();
        }

        public override void CopyFile(string source, string target)
        {
            throw new NotImplementedException();
        }

        public override void CreateDirectory(string directoryName)
        {
            throw new NotImplementedException();
        }

        public override IOResult DeleteDirectory(string dirname)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteFile(string target_filename)
        {
            throw new NotImplementedException();
        }

        public override bool DirectoryExists(string directoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clears the index only when disposing, but closes the file stream and drops the archive
        /// either way; lookups must not be made afterwards, because the index is then null.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _zipFileEntries.Clear();
            }

            if (stream != null)
                stream.Close();

            stream = null;
            _zipFile = null;
            _zipFileEntries = null;
            base.Dispose(disposing);
        }

        public override bool Empty()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// An exact, case-sensitive match against FullName, so a name must use the archive's own
        /// separators and casing.
        /// </summary>
        public override bool FileExists(string filename)
        {
            return _zipFileEntries.ContainsKey(filename);
        }

        public override void FileMove(string source, string target)
        {
            throw new NotImplementedException();
        }

        public override long getAvailableSpace()
        {
            throw new NotImplementedException();
        }

        public override string[] GetDirs(string name)
        {
            throw new NotImplementedException();
        }

        public override string[] GetFiles(string path, string pattern, bool recursive)
        {
            throw new NotImplementedException();
        }

        public override long GetFileSize(string filename)
        {
            throw new NotImplementedException();
        }

        public override DateTimeOffset GetLastWriteTime(string filename)
        {
            throw new NotImplementedException();
        }

        public override string getLocalPath(string path)
        {
            throw new NotImplementedException();
        }

        public override string[] GetSubfolders(string name, bool recursive)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Rooted paths pass through unchanged; others get the expansion:/ prefix, so
        /// Music/theme.ogg becomes expansion:/Music/theme.ogg.
        /// </summary>
        public override string getWinPath(string path)
        {
            if (System.IO.Path.IsPathRooted(path))
                return path;
            return "expansion:/" + path;
        }

        /// <summary>
        /// Returns a new entry stream, owned by the caller, or null when the name is not in the
        /// index.
        /// </summary>
        public override Stream OpenStreamRead(string assetName)
        {

            ZipArchiveEntry entry = null;
            if (_zipFileEntries.TryGetValue(assetName, out entry))
            {
                return entry.Open();
            }
            return null;
        }

        public override Stream OpenStreamWrite(string name, System.IO.FileMode mode)
        {
            throw new NotImplementedException();
        }

        public override void RenameDirectory(string original_foldername, string backup_foldername)
        {
            throw new NotImplementedException();
        }

        protected override void DirectoryRecursiveActionDirs(string dirname, Action<string> par)
        {
            throw new NotImplementedException();
        }

        protected override void DirectoryRecursiveActionFiles(string dirname, Action<string> par)
        {
            throw new NotImplementedException();
        }
    }
}
