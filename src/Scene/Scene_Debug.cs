/*
 * Builds a debug menu from three windows: a left list, a right detail window that fills the rest
 * of the width, and a help window under the right window that fills the remaining height.
 * Confirming on the left focuses the right window and shows help text for the current mode.
 * Cancelling on the right returns focus to the left and clears the help text. Holding CTRL with L
 * or R toggles switches or variables on GameLogic.debug, then refreshes all three windows.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Windows;
using System.Collections.Generic;

namespace PELRILOR.Scene;

public class Scene_Debug : Scene_MenuBase
{
	private Window_DebugLeft left_window;

	private Window_DebugRight right_window;

	private Window_Base debug_help_window;

	internal override void start()
	{
		base.start();
		create_left_window();
		create_right_window();
		create_debug_help_window();
	}

	public void refresh()
	{
		left_window.refresh();
		right_window.refresh();
		debug_help_window.refresh();
	}

	internal override void terminate()
	{
		base.terminate();
	}

	internal override void update()
	{
		// Only while the left window is active and CTRL is held; if both are pressed in one frame,
		// L wins.
		if (left_window.active && InputManager.press(player_index, Command.CTRL))
		{
			if (InputManager.trigger(player_index, Command.L, trigger_once: true))
			{
				GameLogic.debug.toggle_switches();
				refresh();
			}
			else if (InputManager.trigger(player_index, Command.R, trigger_once: true))
			{
				GameLogic.debug.toggle_variables();
				refresh();
			}
		}
		// The base update runs afterwards, so the refreshed windows update in this same frame.
		base.update();
	}

	public void create_left_window()
	{
		left_window = new Window_DebugLeft(0, 0);
		left_window.set_handler(":ok", on_left_ok);
		left_window.set_handler(":cancel", return_scene);
	}

	public void create_right_window()
	{
		// The right window starts at the left window's width; for example, a 1280 render width and
		// a 320-wide left window give a 960-wide window at x 320.
		int width = left_window.width;
		int width2 = GraphicSettings.render_width - width;
		right_window = new Window_DebugRight(width, 0, width2);
		right_window.set_handler(":cancel", on_right_cancel);
		left_window.right_window = right_window;
	}

	public void create_debug_help_window()
	{
		int x = right_window.x;
		int height = right_window.height;
		int width = right_window.width;
		// The help window sits at y equal to the right window's height and takes the rest of the
		// render height.
		int height2 = GraphicSettings.render_height - height;
		debug_help_window = new Window_Base(x, height, width, height2, 0);
	}

	/// <summary>
	/// The three debug windows come first, then the base class windows; update and disposal both
	/// walk this sequence.
	/// </summary>
	protected override IEnumerable<Window_Base> get_all_windows()
	{
		yield return left_window;
		yield return right_window;
		yield return debug_help_window;
		foreach (Window_Base item in base.get_all_windows())
		{
			yield return item;
		}
	}

	protected override void clear_all_windows()
	{
		help_window = null;
	}

	public void on_left_ok()
	{
		refresh_help_window();
		right_window.activate();
		right_window.select(0);
	}

	public void on_right_cancel()
	{
		left_window.activate();
		right_window.unselect();
		debug_help_window.contents.clear();
	}

	public void refresh_help_window()
	{
		debug_help_window.draw_text_ex(4, 0, help_text);
	}

	internal string help_text
	{
		get
		{
			// In "switch" mode the help shows on/off and track keys; in any other mode it shows
			// the step keys.
			if (left_window.mode == "switch")
			{
				return "C (Enter) : ON / OFF\n(Y/S) : TRACK";
			}
			return "< (Left)    :  -1\n> (Right)   :  +1\nL (Pageup)   : -10\nR (Pagedown) : +10\n(Y/S) : TRACK";
		}
	}
}
