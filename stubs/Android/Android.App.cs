// Stand-in for the Android API (Xamarin.Android, namespace Android.App): Activity, Application, ActivityAttribute
// and Result, with the members the game calls. On the desktop the activity is the game's window.
using System;
using Android.Content;

namespace Android.App
{
	/// <summary>
	/// Marks an activity class for the Android manifest. The desktop has no manifest; the attribute only keeps its label.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
	}

	/// <summary>
	/// Result code an activity returns to the one that started it (Android's values).
	/// </summary>
	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1,
	}

	/// <summary>
	/// The application: its Context gives the packaged files and the package name.
	/// </summary>
	public class Application : Context
	{
		static readonly Application application = new Application();

		public static Context Context { get { return application; } }
	}

	/// <summary>
	/// An Android activity. On the desktop it stands for the game's window.
	/// </summary>
	public class Activity : Context
	{
		Android.Views.IWindowManager window_manager;

		/// <summary>
		/// The game shown in this activity; it gives the window that the activity calls act on.
		/// </summary>
		internal Microsoft.Xna.Framework.Game Game { get; set; }

		public Android.Views.IWindowManager WindowManager
		{
			get { return window_manager ?? (window_manager = new Android.Views.WindowManager(this)); }
		}

		protected virtual void OnStart()
		{
		}

		protected virtual void OnResume()
		{
		}

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		/// <summary>
		/// The desktop runs the game on one thread, so the action runs at once on the calling thread.
		/// </summary>
		public void RunOnUiThread(Action action)
		{
			action();
		}

		/// <summary>
		/// Sends the activity to the background: on the desktop the game's window is minimized. Returns whether
		/// that was done.
		/// </summary>
		public bool MoveTaskToBack(bool nonRoot)
		{
			if (Game == null)
				return false;
			return DesktopSdl.MinimizeWindow(Game.Window.Handle);
		}
	}
}
