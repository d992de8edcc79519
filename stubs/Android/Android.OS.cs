// Stand-in for the Android API (Xamarin.Android, namespace Android.OS): Environment.DataDirectory, the storage
// that holds the application's data. On the desktop that is the user's local application data folder, and its
// free space is read from the real disk.
using System;

namespace Android.OS
{
	public static class Environment
	{
		public static Java.IO.File DataDirectory
		{
			get { return new Java.IO.File(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create)); }
		}
	}
}
