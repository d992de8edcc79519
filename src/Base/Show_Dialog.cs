using System;
using System.Threading.Tasks;

namespace PELRILOR.Base
{
	/// <summary>
	/// A message dialog over the game's activity, answered with one of up to three buttons. The
	/// desktop build shows it on the console (standard error), where nothing can be clicked, so it
	/// is answered at once with its first button.
	/// </summary>
	public class Show_Dialog
	{
		public enum MessageResult
		{
			NONE,
			OK
		}

		Android.App.Activity activity;

		public Show_Dialog(Android.App.Activity activity)
		{
			this.activity = activity;
		}

		/// <summary>
		/// Buttons given as NONE are not offered. clickEnabled (whether a click outside dismisses
		/// the dialog) and iconResource have no use on the console.
		/// </summary>
		public Task<MessageResult> ShowDialog(string title, string message, bool clickEnabled = false, MessageResult button1 = MessageResult.OK, MessageResult button2 = MessageResult.NONE, MessageResult button3 = MessageResult.NONE, int iconResource = 0)
		{
			Console.Error.WriteLine("[" + title + "] " + message + " [" + button1 + "]");
			return Task.FromResult(button1);
		}
	}
}
