// Stand-in for the Java runtime classes that Xamarin.Android binds (namespaces Java.Lang and Java.IO):
// Java.Lang.Exception, Java.Lang.Thread.CurrentThread and Java.IO.File.UsableSpace. The desktop has no Java
// runtime: the thread is the current .NET thread, the file's free space comes from the real disk.
using System;
using System.IO;

namespace Java.Lang
{
	public class Exception : System.Exception
	{
	}

	public class Thread
	{
		readonly System.Threading.Thread thread;

		Thread(System.Threading.Thread thread)
		{
			this.thread = thread;
		}

		public static Thread CurrentThread()
		{
			return new Thread(System.Threading.Thread.CurrentThread);
		}

		public override string ToString()
		{
			return string.Format("Thread[{0},{1}]", thread.Name, thread.ManagedThreadId);
		}
	}
}

namespace Java.IO
{
	public class File
	{
		readonly string path;

		public File(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// Bytes this program may still write on the disk that holds the file.
		/// </summary>
		public long UsableSpace
		{
			get { return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace; }
		}
	}
}
