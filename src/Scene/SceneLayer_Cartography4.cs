/*
 * Hands main_window to the menu base class as its main window and scene rectangle, and reports an
 * active window whenever main_window is non-null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Windows;
using PELRILOR.Rpg;

namespace PELRILOR.Scene
{
	internal partial class SceneLayer_Cartography : SceneLayer_MenuBase
	{
		#region Overrides

		protected override Window_Base getMainWindow()
		{
			return main_window;
		}

		protected override bool there_is_active_window
		{
			get { return main_window != null; }
		}

		protected override Rectangle rectangle_scene
		{
			get { return main_window.rectangle; }
		}

		#endregion
	}
}
