/*
 * Defines the archive operations on top of a FileManager (extract, measure, pack, open, close and
 * read single entries), leaving the archive format to subclasses. The archive handle is an untyped
 * object returned by Open and passed back to getFile and Close. The helpers here copy one entry
 * fully into memory before it is parsed or read.
 */
namespace PELRILOR.Storage
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using PELRILOR.Base;

	public abstract class ZipManager
	{
		protected FileManager fileManager;

		float _longOperationState;
		/// <summary>
		/// Progress of a long archive operation, written only by subclasses.
		/// </summary>
		public float longOperationState
		{
			get
			{
				return _longOperationState;
			}
			protected set
			{
                _longOperationState = value;

			}
		}

		public ZipManager(FileManager fileManager)
		{
			this.fileManager = fileManager;
		}

		public virtual void extractFile(string archiveFilenameIn)
		{
			this.extractFile(archiveFilenameIn, null, null);
		}
		/// <summary>
		/// Any failure while opening or extracting is swallowed and the method simply returns, so
		/// callers get no error; the stream is closed in all cases, and errors while closing are
		/// ignored.
		/// </summary>
		public virtual void extractFile(string archiveFilenameIn, string overrideRoot, List<string> ignore_files)
		{
			Stream fs = null;
			try
			{
				fs = fileManager.OpenStreamRead(archiveFilenameIn);
				this.extractFile(fs, overrideRoot, ignore_files);
				return;
			}
			catch
			{
				return;
			}
			finally
			{
				if (fs != null)
				{
					try { fs.Close(); fs.Dispose(); }
					catch { }
				}
			}
		}

		public abstract long getExtractedSize(string archiveFilenameIn, out List<string> content);

		public abstract void extractFile(Stream fs, string overrideRoot, List<string> ignore_files);
		public void extractFile(Stream fs, string overrideRoot)
		{
			this.extractFile(fs, overrideRoot, null);
		}

		public abstract void packFolders(string filename, List<string> folder_names, bool recursive);
		public void packFolders(string filename, List<string> folder_names)
		{
			this.packFolders(filename, folder_names, false);
		}
		public abstract void packFile(string zip_filename, string file_name);

		public abstract void packBytesToStream(Tuple<string, byte[]>[] containers, Stream destinationStream);

		
		internal T ReadFromFile<T>(object zipFile, string filename) where T : IBinarizable, new()
		{
			// The entry is copied into memory and its stream disposed before binary_read parses
			// it.
			T t = new T();
			using (MemoryStream ms = new MemoryStream())
			{
				using (Stream str = this.getFile(zipFile, filename))
				{
					str.CopyTo(ms);
					ms.Position = 0;
				}
				BinaryReader reader = new BinaryReader(ms);
				t.binary_read(reader);
				reader.Close();
			}
			return t;
		}
		public BinaryReader OpenStreamBinaryReadMemory(object zipFile, string name)
		{
			// The returned reader owns the memory stream; disposing the reader releases it.
			MemoryStream ms = this.CopyStreamToMemory(zipFile, name);
			return new BinaryReader(ms);
		}

		public MemoryStream CopyStreamToMemory(object zipFile, string name)
		{
			MemoryStream ms = null;
			using (Stream zippedFile = this.getFile(zipFile, name))
			{
				// When the format reports lengths, the buffer is preallocated to the entry length;
				// the copy uses the configured read buffer size, and the position is rewound for
				// the caller.
				if (this.stream_supports_length)
					ms = new MemoryStream((int)zippedFile.Length);
				else
					ms = new MemoryStream();
				zippedFile.CopyTo(ms, StorageSettings.FileStreamBufferSizeRead);
			}
			ms.Position = 0;
			return ms;
		}
		public abstract Stream getFile(object genericZipFile, string internal_file);

		public abstract object Open(string filename, bool keepinmemory = false);

		public abstract void Close(object genericZipFile, bool close_underlying_stream);

		internal abstract bool stream_supports_length { get; }
	}
}
