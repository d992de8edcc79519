// Stand-in for the Android API (Xamarin.Android, namespaces Android.Util and Android.Views, and the
// Android.Resource ids): DisplayMetrics filled by the window manager's default display, and the dialog icon id.
// The size is the game window's (on the desktop the game's display is its window) and the density is the
// screen's dots per inch as SDL reports them.
using System;

namespace Android.Util
{
	public class DisplayMetrics
	{
		public int WidthPixels;
		public int HeightPixels;
		public int DensityDpi;
	}
}

namespace Android.Views
{
	/// <summary>
	/// The activity's window manager; it gives the display the activity is shown on.
	/// </summary>
	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	class WindowManager : IWindowManager
	{
		internal WindowManager(Android.App.Activity activity)
		{
			DefaultDisplay = new Display(activity);
		}

		public Display DefaultDisplay { get; private set; }
	}

	public class Display
	{
		readonly Android.App.Activity activity;

		internal Display(Android.App.Activity activity)
		{
			this.activity = activity;
		}

		public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
		{
			var bounds = activity.Game.Window.ClientBounds;
			outMetrics.WidthPixels = bounds.Width;
			outMetrics.HeightPixels = bounds.Height;
			outMetrics.DensityDpi = (int)DesktopSdl.DisplayDpi();
		}
	}
}

namespace Android
{
	public static class Resource
	{
		public static class Attribute
		{
			/// <summary>
			/// Android's id of the alert dialog icon attribute.
			/// </summary>
			public const int AlertDialogIcon = 16843605;
		}
	}
}
