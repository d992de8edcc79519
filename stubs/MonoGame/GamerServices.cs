// Stand-in for Microsoft.Xna.Framework.GamerServices.Guide (the keyboard input dialog of XNA and of MonoGame's
// Android build), which MonoGame DesktopGL does not have. The desktop has no on-screen keyboard dialog (its
// KeyboardInput.Show is not implemented there), so the dialog takes the text typed into the game's window (its
// TextInput event, through the activity's game): printable characters add to the default text, Backspace deletes
// the last one, Enter completes with the text and Escape cancels. The callback runs on the game thread, from the
// window's event.
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
	public static class Guide
	{
		/// <summary>
		/// True while a dialog is taking the typed text.
		/// </summary>
		public static bool IsVisible { get; private set; }

		public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
		{
			var window = Game.Activity.Game.Window;
			var result = new TaskCompletionSource<string>(state);
			string text = defaultText ?? "";
			EventHandler<TextInputEventArgs> typed = null;
			typed = (sender, e) =>
			{
				if (e.Key == Keys.Enter || e.Key == Keys.Escape)
				{
					window.TextInput -= typed;
					IsVisible = false;
					result.SetResult(e.Key == Keys.Enter ? text : null);
					if (callback != null)
						callback(result.Task);
				}
				else if (e.Key == Keys.Back)
					text = text.Substring(0, Math.Max(0, text.Length - 1));
				else if (!char.IsControl(e.Character))
					text += e.Character;
			};
			window.TextInput += typed;
			IsVisible = true;
			return result.Task;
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
