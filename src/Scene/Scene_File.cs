/*
 * Lists save files as item_max windows inside their own viewport below a help window, four rows at
 * a time. Scrolling works by moving that viewport's oy, and top_index is derived from it.
 * Selection changes come from keys, from taps on rows, and from optional on-screen arrows.
 * Confirming is left to subclasses through on_savefile_ok, and they may also change the file
 * count, the first selection and the help text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Scene;

internal class Scene_File : Scene_MenuBase
{
	protected RList<Window_SaveFile> savefile_windows;

	protected Viewport savefile_viewport;

	/// <summary>
	/// Index of the selected file; last_index holds the value from the previous frame so
	/// update_cursor can detect a change.
	/// </summary>
	private int _index;

	private int last_index;

	private Sprite sprite_up_arrow;

	private Sprite sprite_down_arrow;

	/// <summary>
	/// Hit areas of the up arrow [0] and the down arrow [1] in scene coordinates; they are also
	/// reported through other_rectangles_scene.
	/// </summary>
	private Rectangle[] rectangles = new Rectangle[2];

	internal virtual int item_max => DataManager.savefile_max;

	internal int visible_max => 4;

	/// <summary>
	/// Height of one row, which is the viewport height divided by the four visible rows.
	/// </summary>
	internal int savefile_height => savefile_viewport.height / visible_max;

	internal virtual int first_savefile_index => 0;

	internal int index => _index;

	/// <summary>
	/// The getter converts oy to a row; the setter clamps the value before storing it as oy. With
	/// 16 files, setting 14 stores 12 × savefile_height.
	/// </summary>
	internal virtual int top_index
	{
		get
		{
			return savefile_viewport.oy / savefile_height;
		}
		set
		{
			if (value < 0)
			{
				value = 0;
			}
			if (value > item_max - visible_max)
			{
				value = item_max - visible_max;
			}
			savefile_viewport.oy = value * savefile_height;
		}
	}

	/// <summary>
	/// Last visible row; setting it moves top so the given row is the bottom one, so bottom 7 gives
	/// top 4.
	/// </summary>
	internal int bottom_index
	{
		get
		{
			return top_index + visible_max - 1;
		}
		set
		{
			top_index = value - (visible_max - 1);
		}
	}

	internal override void create_background()
	{
		background_sprite = new Sprite();
		background_sprite.bitmap = GraphicCache.title1("Credits");
		// The same zoom on both axes makes the bitmap exactly as tall as the render height.
		background_sprite.zoom_x = (background_sprite.zoom_y = (float)GraphicSettings.render_height / (float)background_sprite.bitmap.height);
		background_sprite.color.set(255f, 255f, 255f, 255f);
		background_sprite.center();
	}

	protected override IEnumerable<Window_Base> get_all_windows()
	{
		if (savefile_windows != null)
		{
			foreach (Window_SaveFile item in savefile_windows)
			{
				yield return item;
			}
		}
		foreach (Window_Base window in base.get_all_windows())
		{
			yield return window;
		}
	}

	protected override void clear_all_windows()
	{
		help_window = null;
	}

	internal override void start()
	{
		base.start();
		create_help_window();
		create_savefile_viewport();
		create_savefile_windows();
		// Arrows appear only with a touch-friendly UI and more than three files.
		if (InputManager.touch_friendly_ui && savefile_windows.Count > 3)
		{
			create_arrows_up_down_page();
		}
		init_selection();
	}

	private void create_arrows_up_down_page()
	{
		sprite_up_arrow = create_arrow(sprite_up_arrow, up: true);
		sprite_down_arrow = create_arrow(sprite_down_arrow, up: false);
	}

	/// <summary>
	/// Reuses an existing sprite or builds a 128x128 one. Each arrow is placed relative to the
	/// first save window, with the up arrow 40 left and the down arrow 40 right of one point. The
	/// ox/oy of 64 centre the origin, so the hit rect starts at x-64, y-64.
	/// </summary>
	private Sprite create_arrow(Sprite arrow, bool up)
	{
		if (arrow == null)
		{
			arrow = Sprite.Create();
			arrow.viewport = viewport;
			arrow.bitmap = new AdvancedBitmap(128, 128);
		}
		arrow.bitmap.clear();
		AdvancedBitmap advancedBitmap = (AdvancedBitmap)arrow.bitmap;
		if (up)
		{
			arrow.y = 48 + savefile_windows[0].y + GraphicSettings.render_height / 2 + 8;
			arrow.x = 16 + savefile_windows[0].x + savefile_windows[0].width + 128 - 40;
		}
		else
		{
			arrow.y = 48 + savefile_windows[0].y + GraphicSettings.render_height / 2 + arrow.height - 8;
			arrow.x = 16 + savefile_windows[0].x + savefile_windows[0].width + 128 + 40;
		}
		arrow.ox = 64;
		arrow.oy = 64;
		arrow.z = 101;
		if (up)
		{
			advancedBitmap.blt(0, 0, GraphicCache.system("_tx_Move2"), new Rect(256, 128, 128, 128), new PELRILOR.Base.Color(255f, 178f, 96f, 255f));
			// The same arrow image is drawn rotated 90 for up and 270 for down.
			advancedBitmap.blt(64, 84, GraphicCache.system("_tx_Move2"), new Rect(128, 128, 128, 128), 255, 1.3f, new Vector2(64f, 64f), 90);
		}
		else
		{
			advancedBitmap.blt(0, 0, GraphicCache.system("_tx_Move2"), new Rect(256, 128, 128, 128), new PELRILOR.Base.Color(255f, 178f, 96f, 255f));
			advancedBitmap.blt(64, 44, GraphicCache.system("_tx_Move2"), new Rect(128, 128, 128, 128), 255, 1.3f, new Vector2(64f, 64f), 270);
		}
		if (up)
		{
			rectangles[0] = new Rect(arrow.x - arrow.ox, arrow.y - arrow.oy, 128, 128);
		}
		else
		{
			rectangles[1] = new Rect(arrow.x - arrow.ox, arrow.y - arrow.oy, 128, 128);
		}
		return arrow;
	}

	/// <summary>
	/// The arrows, the viewport and the save windows are disposed after the base teardown.
	/// </summary>
	internal override void terminate()
	{
		base.terminate();
		if (sprite_up_arrow != null)
		{
			sprite_up_arrow.dispose();
			sprite_up_arrow = null;
		}
		if (sprite_down_arrow != null)
		{
			sprite_down_arrow.dispose();
			sprite_down_arrow = null;
		}
		if (savefile_viewport != null)
		{
			savefile_viewport.dispose();
		}
		savefile_windows.each(delegate(Window_SaveFile window)
		{
			window.dispose();
		});
		savefile_windows = null;
	}

	internal override void update()
	{
		base.update();
		// While a transition runs, no input is handled this frame.
		if (transitioning)
		{
			return;
		}
		if (InputManager.touch_interaction_ui)
		{
			update_mouse_touch_movement();
			foreach (TouchLocation game_space_touch in InputManager.game_space_touches)
			{
				for (int i = 0; i < old_touches.Count; i++)
				{
					TouchLocation touchLocation = old_touches[i];
					// position is moved into the save viewport's y for row hits, while zoomed
					// stays in screen space for the arrow rects; both are inverse-transformed when
					// the viewport is zoomed.
					Vector2 position = new Vector2(touchLocation.Position.X, touchLocation.Position.Y - savefile_viewport.y);
					Vector2 zoomed = new Vector2(touchLocation.Position.X, touchLocation.Position.Y);
					if (viewport.zoom != 1f)
					{
						position = Vector2.Transform(position, viewport.inverse_draw_transform);
						zoomed = Vector2.Transform(zoomed, viewport.inverse_draw_transform);
					}
					if (touchLocation.Id != game_space_touch.Id)
					{
						continue;
					}
					if (game_space_touch.State == TouchLocationState.Pressed)
					{
						// Only slots 0 to 3 are hit-tested, and a hit on slot j means file j +
						// top_index. Tapping the selected file confirms it, and tapping another
						// file selects it.
						for (int j = 0; j < 4; j++)
						{
							Window_SaveFile window_SaveFile = savefile_windows[j];
							if (window_SaveFile != null && window_SaveFile.rectangle.Contains(position))
							{
								if (_index == j + top_index)
								{
									on_savefile_ok();
								}
								else
								{
									_index = j + top_index;
								}
							}
						}
						for (int k = 0; k < rectangles.Length; k++)
						{
							Rectangle rectangle = rectangles[k];
							if (rectangle.Contains(zoomed))
							{
								if (k == 0)
								{
									cursor_up(wrap: true);
								}
								else
								{
									cursor_down(wrap: true);
								}
							}
						}
						// The handled touch is dropped, and i-- keeps the next entry from being
						// skipped.
						old_touches.Remove(touchLocation);
						i--;
					}
					else if (touchLocation.Position != game_space_touch.Position)
					{
						old_touches.Remove(touchLocation);
						old_touches.Add(game_space_touch);
					}
				}
				if (game_space_touch.State == TouchLocationState.Pressed)
				{
					// A new press is remembered and becomes the only first touch.
					old_touches.Add(game_space_touch);
					first_touches.Clear();
					first_touches.Add(game_space_touch);
				}
			}
			// On a release, nothing happens if no touches remain or if the touch began inside the
			// scene rect. A release outside the scene rect but inside the screen sets
			// clicked_outside_window.
			if (InputManager.touch_release_left(out releasedTouch) && !InputManager.sleeping(player_index))
			{
				if (!InputManager.has_touches)
				{
					return;
				}
				foreach (TouchLocation first_touch in first_touches)
				{
					if (first_touch.Id == releasedTouch.Id && !click_outside_rect(first_touch.Position))
					{
						return;
					}
				}
				Vector2 a = releasedTouch.Position;
				Control.last_finalized_forced = true;
				if (click_outside_rect(a) && InputManager.direct_mouse_touch_interaction && a.X > 0f && a.Y > 0f && a.X < (float)GraphicSettings.render_width && a.Y < (float)GraphicSettings.render_height)
				{
					clicked_outside_window = true;
					InputManager.sleep(player_index, 20);
				}
			}
		}
		savefile_windows.each(delegate(Window_SaveFile window)
		{
			window.update();
		});
		update_savefile_selection();
		// Leaving the scene waits until the windows and selection have updated.
		if (clicked_outside_window)
		{
			clicked_outside_window = false;
			return_scene();
		}
	}

	/// <summary>
	/// The arrows count as part of the scene, so tapping them is not a click outside.
	/// </summary>
	protected override List<Rectangle> other_rectangles_scene => new List<Rectangle>(rectangles);

	internal virtual string help_window_text => "";

	internal override void create_help_window()
	{
		int width = Window_Selection_Player_MK2.fixed_width;
		help_window = new Window_Help(width, 1);
		// The help window is centred horizontally at a fixed width.
		help_window.x = (viewport.width - width) / 2;
		help_window.set_text(help_window_text);
	}

	public void create_savefile_viewport()
	{
		savefile_viewport = new Viewport("Savefile VP");
		// The save viewport starts under the help window and shrinks by its height.
		savefile_viewport.y = help_window.height;
		savefile_viewport.height -= help_window.height;
		savefile_viewport.z = 201;
	}

	protected override Rectangle rectangle_scene
	{
		get
		{
			Window_SaveFile lastOrDefault = savefile_windows.LastOrDefault();
			if (lastOrDefault == null)
			{
				return help_window.rectangle;
			}
			// The rect spans from the help window to the last save window. Its bottom is converted
			// to screen space with the viewport y minus oy and capped at the render height.
			return new Rectangle(help_window.x, help_window.y, lastOrDefault.right - help_window.x, Math.Min(lastOrDefault.bottom + savefile_viewport.y - help_window.y - savefile_viewport.oy, GraphicSettings.render_height));
		}
	}

	public virtual void create_savefile_windows()
	{
		savefile_windows = new RList<Window_SaveFile>();
		item_max.Times(delegate(int i)
		{
			savefile_windows.Add(new Window_SaveFile(savefile_height, i));
		});
		savefile_windows.each(delegate(Window_SaveFile window)
		{
			window.viewport = savefile_viewport;
		});
	}

	public void init_selection()
	{
		_index = first_savefile_index;
		if (savefile_windows.Count > 0)
		{
			savefile_windows[index].selected = true;
		}
		// Tries to centre the first selection: index 5 gives top 3, after clamping, and
		// ensure_cursor_visible then corrects it if needed.
		top_index = index - visible_max / 2;
		ensure_cursor_visible();
	}

	public void update_savefile_selection()
	{
		// Only one of confirm, cancel or cursor movement happens per frame, in that order of
		// priority.
		if (InputManager.trigger(player_index, Command.C, trigger_once: true))
		{
			on_savefile_ok();
		}
		else if (InputManager.trigger(player_index, Command.B, trigger_once: true))
		{
			on_savefile_cancel();
		}
		else
		{
			update_cursor();
		}
	}

	internal virtual void on_savefile_ok()
	{
	}

	internal virtual void on_savefile_cancel()
	{
		Sound.play_cancel();
		return_scene();
	}

	public void update_cursor()
	{
		// Wrapping needs a fresh press, so holding stops at the ends and a new tap wraps: from the
		// last file, a tap on DOWN goes to 0.
		if (InputManager.repeat(player_index, Command.DOWN))
		{
			cursor_down(InputManager.trigger(player_index, Command.DOWN, trigger_once: true));
		}
		if (InputManager.repeat(player_index, Command.UP))
		{
			cursor_up(InputManager.trigger(player_index, Command.UP, trigger_once: true));
		}
		if (InputManager.trigger(player_index, Command.R, trigger_once: true))
		{
			cursor_pagedown();
		}
		if (InputManager.trigger(player_index, Command.L, trigger_once: true))
		{
			cursor_pageup();
		}
		// Sound and the selection flags change only when the index moved since last frame, which
		// includes moves made by touch or paging.
		if (index != last_index)
		{
			Sound.play_cursor(player_index);
			savefile_windows[last_index].selected = false;
			savefile_windows[index].selected = true;
		}
		last_index = index;
	}

	public void cursor_down(bool wrap)
	{
		// The guard keeps the modulo from dividing by zero when there are no files.
		if (item_max != 0)
		{
			if (index < item_max - 1 || wrap)
			{
				_index = (index + 1) % item_max;
			}
			ensure_cursor_visible();
		}
	}

	public void cursor_up(bool wrap)
	{
		if (item_max != 0)
		{
			if (index > 0 || wrap)
			{
				_index = (index - 1 + item_max) % item_max;
			}
			ensure_cursor_visible();
		}
	}

	/// <summary>
	/// With 10 files, top 4 and index 6: top becomes 8, clamped to 6, and index becomes 9.
	/// </summary>
	public void cursor_pagedown()
	{
		if (top_index + visible_max < item_max)
		{
			top_index += visible_max;
			_index = Math.Min(index + visible_max, item_max - 1);
		}
	}

	public void cursor_pageup()
	{
		if (top_index > 0)
		{
			top_index -= visible_max;
			_index = Math.Max(index - visible_max, 0);
		}
	}

	/// <summary>
	/// Scrolls as little as needed, so the selected file becomes the top row or the bottom row.
	/// </summary>
	public void ensure_cursor_visible()
	{
		if (_index < top_index)
		{
			top_index = index;
		}
		if (_index > bottom_index)
		{
			bottom_index = index;
		}
	}
}
