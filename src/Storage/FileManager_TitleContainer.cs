/*
 * Gives code written against FileManager access to files packaged in the Android application's
 * assets, under a folder chosen at construction. FileExists works by trying to open the asset, and
 * OpenStreamRead returns the asset's stream; HbContentManager calls both when it searches its
 * managers.
 */
using System;
using Stream = System.IO.Stream;
using Path = System.IO.Path;

using Directory = System.IO.Directory;
using FileMode = System.IO.FileMode;

using Microsoft.Xna.Framework;
using Android.App;

namespace PELRILOR.Storage
{
    public class FileManager_TitleContainer : FileManager
    {
        /// <summary>
        /// Asset folder that every name is joined to with Path.Combine; a rooted name replaces it,
        /// as Path.Combine does.
        /// </summary>
        private string dir;
        public FileManager_TitleContainer(string dir)
        {
            this.dir = dir;
        }

        /// <summary>
        /// Reports that its streams have no usable length; HbContentManager copies every stream it
        /// gets from a manager into a MemoryStream.
        /// </summary>
        public override bool stream_supports_length
        {
            get
            {
                return false;
            }
        }

        public override void CleanUp(string[] path_to_exclude)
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

        public override bool Empty()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Existence is tested by opening the asset and closing it again; any exception, not only a
        /// missing file, yields false.
        /// </summary>
        public override bool FileExists(string filename)
        {
            try
            {
                var newpath = Path.Combine(dir, filename);
                var c = Application.Context.Assets.Open(newpath);
                c.Close();
                return true;
            }
            catch
            {
                return false;
            }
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

        public override string getWinPath(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The caller owns the returned stream and must close it. A missing asset makes Assets.Open
        /// throw, whereas the zip manager returns null.
        /// </summary>
        public override Stream OpenStreamRead(string name)
        {
            var newpath = Path.Combine(dir, name);
            return Application.Context.Assets.Open(newpath);
        }

        public override Stream OpenStreamWrite(string name, FileMode mode)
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
