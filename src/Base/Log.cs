/*
 * Buffers log entries in memory and appends them through a FileManager once 20 are waiting, or
 * when Flush, Close or logToFile is called. In binary mode each entry is a length-prefixed string,
 * which readDataFromFile reads back newest first. With category_and_date each entry is prefixed
 * with the category and the UTC time from Time.systemClock. MemoryLog keeps the raw text in a
 * list, and NullLog drops everything; neither ever touches a file.
 */
namespace PELRILOR.Base {
	using System.Globalization;
	using System;
	using System.Collections.Generic;
	using System.IO;
	


	/// <summary>
	/// Handles simple logging functions.
	/// </summary>
	public class Log {


		public string file_name;

		bool binary_mode;

		PELRILOR.Storage.FileManager file_manager;
		const int buffer_size = 20;

		public Log(PELRILOR.Storage.FileManager fm, string file_name) : this(fm, file_name, true, true, true)
		{ }

		public Log(PELRILOR.Storage.FileManager fm, string file_name, bool binary_mode) : this(fm, file_name, binary_mode, true, true)
		{ }
		
		/// <summary>
		/// With append_mode false an existing file is deleted here, so the log starts empty.
		/// </summary>
		public Log(PELRILOR.Storage.FileManager fm, string file_name, bool binary_mode, bool category_and_date, bool append_mode)
		{
			file_manager = fm;
			this.binary_mode = binary_mode;
			this.file_name = file_name;
			this.category_and_date = category_and_date;
			if (!append_mode)
				if(file_manager != null)
					if(file_manager.FileExists(file_name))
						file_manager.DeleteFile(file_name);
		}

		/// <summary>
		/// Flushes first so that entries still in the buffer are included; the entries come back
		/// newest first, each ending with the "\n" added on write. It reads with BinaryReader, so
		/// it matches only binary_mode logs.
		/// </summary>
		public List<string> readDataFromFile()
		{
			Flush();

			var out_data = new List<string>();
			if (!file_manager.FileExists(file_name))
			{
				log("Il file di Log non esiste");
				return out_data;
			}

			using (var br = file_manager.OpenStreamBinaryRead(file_name))
			{
				while (br.BaseStream.Position != br.BaseStream.Length)
				{
					out_data.Insert(0, br.ReadString());
				}
			}

			return out_data;
		}
		
		public void log(string format, params object[] args)
		{
			log(string.Format(format, args), Category.General);
		}

		public void log(string text)
		{
			log(text, Category.General);
		}

		public void log(object text)
		{
			log(text.ToString(), Category.General);
		}
		public List<string> _buffer = new List<string>(10);
		/// <summary>
		/// Example entry with category_and_date: "ERROR: &lt;date in invariant culture UTC&gt; disk
		/// full".
		/// </summary>
		public virtual void log(string text, Category cat)
		{
			if (category_and_date)
				_buffer.Add(string.Format("{0}: <{1} UTC> {2}",
				cat.ToString().ToUpper(),
				Time.systemClock.Now.UtcDateTime.ToString(CultureInfo.InvariantCulture),
				text));
			else
				_buffer.Add(string.Format("{0}",
					text));

			// Reaching buffer_size (20) entries triggers a write.
			if (_buffer.Count >= buffer_size)
				Flush();
		}

		public void error(string text)
		{
			error(text, null);
		}

		public void error(string text, Exception e)
		{
			log(text, Category.Error);
			if (e != null)
				log(e.Message, Category.Error);
		}

		/// <summary>
		/// Skips the category and date prefix and writes at once.
		/// </summary>
		public void logToFile(string text)
		{
			_buffer.Add(text);
			Flush();
		}

		public virtual void Flush() {
			transferDataToFile();
			_buffer.Clear();
		}

		public bool category_and_date = true;

		public virtual void transferDataToFile()
		{
			// Holds the lock for the whole write and clear, so writes from different threads do
			// not interleave in the file.
			lock (_buffer)
			{
				if (_buffer.Count <= 0)
					return;

				using (var s = file_manager.OpenStreamWrite(file_name, FileMode.Append))
				{
					if (binary_mode)
					{
						s.Position = s.Length;
						var bw = new BinaryWriter(s);
						for (var i = 0; i < _buffer.Count; i++)
							bw.Write(_buffer[i] + "\n");
						bw.Flush();
						s.Close();
					}
					else
					{
						s.Position = s.Length;
						var sw = new StreamWriter(s);
						for (var i = 0; i < _buffer.Count; i++)
							sw.WriteLine(_buffer[i]);
						sw.Flush();
						s.Close();
					}
				}

				_buffer.Clear();
			}
		}

		public void Close() {
			transferDataToFile();
		}

		public enum Category { General, Proc, Error, All };

	}

	public class MemoryLog : Log
	{
		List<string> fullFile = new List<string>();

		/// <summary>
		/// A null file manager and no append mode; the overrides below mean the file manager is
		/// never used by log or Flush.
		/// </summary>
		public MemoryLog() : base(null, null, false, false, false) {}

		public override void log(string text, Category cat)
		{
			fullFile.Add(text);
		}

		public override void Flush()
		{
		}
		public override void transferDataToFile()
		{
		}
	}

	/// <summary>
	/// This particular log will do nothing. (Not even register "calls" to ignore)
	/// </summary>
	public class NullLog : Log
	{
		public NullLog() : base(null, null, false, false, false) { }

		public override void log(string text, Category cat)
		{
		}

		public override void Flush()
		{
		}
		public override void transferDataToFile()
		{
		}
	}
}
