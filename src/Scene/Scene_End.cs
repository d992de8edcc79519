/*
 * Shows a game-end command menu over a background whose tone is set to (0, 0, 0, 128). Its
 * handlers go back to the title, shut the game down, or cancel back to the previous scene. Both
 * the title and shutdown commands first close the menu and fade out all audio and picture.
 */
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using System.Collections.Generic;

namespace PELRILOR.Scene;

internal class Scene_End : Scene_MenuBase
{
	protected Window_GameEnd command_window;

	internal override void start()
	{
		base.start();
		create_command_window();
	}

	internal override void pre_terminate()
	{
		base.pre_terminate();
		close_command_window();
	}

	internal override void create_background()
	{
		base.create_background();
		background_sprite.tone.set(0f, 0f, 0f, 128f);
	}

	public void create_command_window()
	{
		command_window = new Window_GameEnd();
		command_window.set_handler(":to_title", command_to_title);
		command_window.set_handler(":shutdown", command_shutdown);
		command_window.set_handler(":cancel", return_scene);
	}

	/// <summary>
	/// Blocks until the close finishes by running whole scene frames through update; it is called
	/// from both commands and again from pre_terminate.
	/// </summary>
	public void close_command_window()
	{
		command_window.close();
		while (!command_window.is_close)
		{
			update();
		}
	}

	public void command_to_title()
	{
		close_command_window();
		// Cached islands are cleared before the new title scene is built.
		DataBase.clear_cached_islands();
		fadeout_all();
		SceneManager.change_scene(new Scene_Title(true));
	}

	public void command_shutdown()
	{
		close_command_window();
		fadeout_all();
		SceneManager.exit();
	}

	protected override IEnumerable<Window_Base> get_all_windows()
	{
		yield return command_window;
		foreach (Window_Base item in base.get_all_windows())
		{
			yield return item;
		}
	}

	protected override void clear_all_windows()
	{
		command_window = null;
		base.clear_all_windows();
	}
}
