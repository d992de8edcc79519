// Stand-in for Microsoft.Xna.Framework.GamerServices.Guide (the keyboard input dialog of XNA and of MonoGame's
// Android build), which MonoGame DesktopGL does not have. The desktop has no on-screen keyboard dialog (its
// KeyboardInput.Show is not implemented there), so the dialog comes back at once as cancelled: the text is
// left as it was.
using System;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
	public static class Guide
	{
		/// <summary>
		/// No dialog is ever open.
		/// </summary>
		public static bool IsVisible
		{
			get { return false; }
		}

		public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
		{
			var result = Task.FromResult<string>(null);
			if (callback != null)
				callback(result);
			return result;
		}

		/// <summary>
		/// The text entered, or null when the dialog was cancelled.
		/// </summary>
		public static string EndShowKeyboardInput(IAsyncResult result)
		{
			return ((Task<string>)result).Result;
		}
	}
}
