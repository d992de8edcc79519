/*
 * Creates a plain control whose only setup is binding it to the given window.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace PELRILOR.Windows
{
	class Frame : Control
	{
		public Frame(Window_DB_Base win)
		{
			this.window = win;
		}
	}
}
