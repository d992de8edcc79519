// Stand-in for the Android API (Xamarin.Android, namespaces Android.Content and Android.Content.Res): Context,
// Intent, ClipboardManager and AssetManager, with the members the game calls. Packaged assets are the files
// in the program's folder, where MonoGame's TitleContainer reads them.
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Android.Content
{
	/// <summary>
	/// The environment of the application: its packaged files, its name and its system services.
	/// </summary>
	public class Context
	{
		public const string ClipboardService = "clipboard";

		Android.Content.Res.AssetManager assets;

		public Android.Content.Res.AssetManager Assets
		{
			get { return assets ?? (assets = new Android.Content.Res.AssetManager()); }
		}

		/// <summary>
		/// The name the program runs under (the entry assembly's name).
		/// </summary>
		public string PackageName
		{
			get { return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name; }
		}

		/// <summary>
		/// The desktop has none of Android's system services, so every name gives null, as Android does for a
		/// service it does not have.
		/// </summary>
		public object GetSystemService(string name)
		{
			return null;
		}
	}

	/// <summary>
	/// A message that starts an activity or carries its result back.
	/// </summary>
	public class Intent
	{
	}

	/// <summary>
	/// The system clipboard service (GetSystemService never returns one on the desktop).
	/// </summary>
	public class ClipboardManager
	{
		public string Text { get; set; }
	}
}

namespace Android.Content.Res
{
	/// <summary>
	/// The application's packaged files, read from the program's folder through MonoGame's TitleContainer.
	/// </summary>
	public class AssetManager
	{
		public Stream Open(string fileName)
		{
			return TitleContainer.OpenStream(fileName);
		}

		/// <summary>
		/// Names of the files and folders directly inside the given asset folder; empty when it does not exist.
		/// </summary>
		public string[] List(string path)
		{
			var folder = Path.Combine(AppContext.BaseDirectory, path);
			if (!Directory.Exists(folder))
				return new string[0];
			return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToArray();
		}
	}
}
