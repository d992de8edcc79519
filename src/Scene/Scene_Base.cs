/*
 * Runs a scene's lifecycle as a state machine that main() steps through until something sets
 * sceneFiberData.yielding. update_basic sets that flag after one frame of work, so each main()
 * call advances a running scene by one frame. Layers are kept per player: add_layer deactivates
 * that player's previous topmost layer, and remove_layer reactivates it. A scene whose can_sleep
 * is true and which is still in SceneManager's stack is sent to the stack and later resumed
 * instead of being terminated. The Invalid state, set by resume(), tears the scene down, restarts
 * it and re-adds its layers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Scene;

public abstract class Scene_Base
{
	/// <summary>
	/// Holds main()'s current state and the flag that ends each main() call.
	/// </summary>
	public class SceneFiberData
	{
		public enum SceneMainState
		{
			Starting,
			Updating,
			Terminating,
			Invalid,
			Terminated,
			WaitingToTerminate
		}

		public SceneMainState main_state;

		/// <summary>
		/// Set true at the end of update_basic and on the terminating paths; main() loops until it
		/// is true.
		/// </summary>
		internal bool yielding;
	}

	public List<SceneLayer_Base> layers = new List<SceneLayer_Base>();

	internal Viewport viewport;

	/// <summary>
	/// Set after the first start/post_start; once true, a sleepable scene entering
	/// Starting/Terminated is resumed or torn down instead of restarted.
	/// </summary>
	private bool initialized;

	public bool terminated;

	/// <summary>
	/// Fades by 1 per update on the title scene and by 3 elsewhere, and is disposed once opacity is
	/// 2 or less; from 255 that takes 85 updates off the title.
	/// </summary>
	private Sprite hint_sprite;

	/// <summary>
	/// True between send_to_stack and resume_from_stack; terminate skips Graphics.freeze while it
	/// is set.
	/// </summary>
	private bool stacked;

	public SceneFiberData sceneFiberData = new SceneFiberData();

	protected abstract IEnumerable<Window_Base> get_all_windows();

	protected abstract void clear_all_windows();

	public bool invalid => sceneFiberData.main_state == SceneFiberData.SceneMainState.Invalid;

	/// <summary>
	/// Unlike add_layer, this sets no bounds and links or deactivates no parent layer.
	/// </summary>
	public virtual void readd_layer(SceneLayer_Base layer)
	{
		layer.player.busy = true;
		// Battle layers get MessageMode.ALL; every other layer gets WINDOW.
		layer.player.message_mode = ((!(layer is SceneLayer_Battle)) ? Player.MessageMode.WINDOW : Player.MessageMode.ALL);
		layers.Add(layer);
		layer.master_scene = this;
		InputManager.sleep(layer.player_index, 20);
	}

	public virtual void add_layer(SceneLayer_Base layer)
	{
		layer.player.busy = true;
		layer.player.message_mode = ((!(layer is SceneLayer_Battle)) ? Player.MessageMode.WINDOW : Player.MessageMode.ALL);
		layer.player.scenelayer_bounds = layer.bounds;
		// The parent is looked up before the add so the new layer cannot find itself; terminating
		// layers and other players' layers are ignored.
		SceneLayer_Base sceneLayer_Base = layers.LastOrDefault((SceneLayer_Base l) => !l.terminating && l.player_index == layer.player_index);
		layers.Add(layer);
		layer.master_scene = this;
		if (sceneLayer_Base != null)
		{
			layer.parent_layer = sceneLayer_Base;
			// update_all_layers skips inactive layers, so the parent stops updating while the
			// child is on top.
			layer.parent_layer?.deactivate();
		}
		// Adding and removing a layer both put this player's input to sleep with the same count of
		// 20.
		InputManager.sleep(layer.player_index, 20);
	}

	public virtual void remove_layer(SceneLayer_Base layer)
	{
		// Linearized layers stay in the list here; update_all_layers removes them once
		// is_terminated is true.
		if (!(layer is SceneLayer_Base_Linearized))
		{
			layers.Remove(layer);
		}
		// The player stays busy while any parent remains and is released only when the bottom
		// layer of the chain is removed.
		if (layer.parent_layer != null)
		{
			layer.parent_layer.activate();
			layer.parent_layer = null;
		}
		else
		{
			layer.player.busy = false;
			layer.player.message_mode = Player.MessageMode.ALL;
		}
		layer.master_scene = null;
		InputManager.sleep(layer.player_index, 20);
	}

	/// <summary>
	/// Busy moves from the layer's current player to the new one; the new player's message_mode is
	/// not changed here.
	/// </summary>
	internal virtual void layer_change_master_player(SceneLayer_Base layer, int new_player_index)
	{
		layer.player.busy = false;
		layer.player.message_mode = Player.MessageMode.ALL;
		GameLogic.players[new_player_index].busy = true;
	}

	/// <summary>
	/// False unless overridden, so by default a scene is always terminated rather than kept on the
	/// stack.
	/// </summary>
	protected virtual bool can_sleep => false;

	/// <summary>
	/// Starting runs start/post_start and moves to Updating; Updating calls update, whose
	/// update_basic yields back to the caller. When SceneManager's scene is no longer this one, the
	/// state moves to Terminating in the same call, which terminates or stacks the scene and then
	/// reports to SceneManager.
	/// </summary>
	internal virtual void main()
	{
		sceneFiberData.yielding = false;
		while (!sceneFiberData.yielding)
		{
			switch (sceneFiberData.main_state)
			{
			case SceneFiberData.SceneMainState.Starting:
			case SceneFiberData.SceneMainState.Terminated:
				// An uninitialized or unsleepable scene starts fresh; an initialized sleepable
				// scene that left the stack is torn down; otherwise it resumes from the stack.
				if (!initialized || !can_sleep)
				{
					start();
					post_start();
					initialized = true;
					sceneFiberData.main_state = SceneFiberData.SceneMainState.Updating;
				}
				else if (!SceneManager.in_stack(this))
				{
					pre_terminate();
					terminate();
					sceneFiberData.yielding = true;
					sceneFiberData.main_state = SceneFiberData.SceneMainState.Terminated;
				}
				else
				{
					resume_from_stack();
					sceneFiberData.main_state = SceneFiberData.SceneMainState.Updating;
				}
				break;
			case SceneFiberData.SceneMainState.Updating:
				if (!scene_changing)
				{
					update();
				}
				// Checked again because update itself may change the current scene.
				if (scene_changing)
				{
					sceneFiberData.main_state = SceneFiberData.SceneMainState.Terminating;
					// Clearing yielding lets the Terminating case run in this same call instead of
					// one frame later.
					if (sceneFiberData.yielding)
					{
						sceneFiberData.yielding = false;
					}
				}
				break;
			case SceneFiberData.SceneMainState.Invalid:
			{
				// Snapshot taken because terminate clears layers; the saved objects are re-added
				// in their old order, so add_layer links each to the previous layer of the same
				// player.
				SceneLayer_Base[] saved_layers = layers.ToArray();
				pre_terminate();
				terminate();
				sceneFiberData.main_state = SceneFiberData.SceneMainState.Starting;
				initialized = false;
				start();
				post_start();
				initialized = true;
				sceneFiberData.main_state = SceneFiberData.SceneMainState.Updating;
				foreach (SceneLayer_Base layer in saved_layers)
				{
					add_layer(layer);
				}
				break;
			}
			case SceneFiberData.SceneMainState.Terminating:
				// The scene is torn down unless it can sleep and is still in the stack.
				if (!can_sleep || !SceneManager.in_stack(this))
				{
					pre_terminate();
					terminate();
				}
				else
				{
					send_to_stack();
				}
				sceneFiberData.main_state = SceneFiberData.SceneMainState.Terminated;
				sceneFiberData.yielding = true;
				// SceneManager is told only after the state is Terminated and yielding is set.
				SceneManager.terminated(this);
				break;
			}
		}
	}

	/// <summary>
	/// Blocking form of the same lifecycle: it calls update until the scene changes, then stacks or
	/// terminates.
	/// </summary>
	internal virtual void old_main()
	{
		if (!initialized || !can_sleep)
		{
			start();
			post_start();
			initialized = true;
		}
		else
		{
			resume_from_stack();
		}
		while (!scene_changing)
		{
			update();
		}
		if (can_sleep && SceneManager.in_stack(this))
		{
			send_to_stack();
		}
		else
		{
			pre_terminate();
			terminate();
		}
	}

	protected virtual void resume_from_stack()
	{
		stacked = false;
		foreach (SceneLayer_Base layer in layers)
		{
			layer.resume_from_stack();
		}
		// At full brightness a transition is played; otherwise the screen fades in at
		// transition_speed.
		if (Graphics.brightness == 255)
		{
			perform_transition();
		}
		else
		{
			Graphics.fadein(transition_speed);
		}
	}

	protected virtual void send_to_stack()
	{
		foreach (SceneLayer_Base layer in layers)
		{
			layer.send_to_stack();
		}
		stacked = true;
	}

	internal virtual void start()
	{
		terminated = false;
		create_main_viewport();
	}

	internal virtual void post_start()
	{
		if (Graphics.brightness == 255)
		{
			perform_transition();
		}
		else
		{
			Graphics.fadein(transition_speed);
		}
		InputManager.update();
	}

	/// <summary>
	/// Becomes true as soon as SceneManager holds any other scene object.
	/// </summary>
	internal bool scene_changing => SceneManager.scene != this;

	internal virtual void update()
	{
		update_basic();
	}

	internal virtual void update_basic()
	{
		Graphics.update();
		InputManager.update();
		// True when direct mouse/touch interaction is on and any touch was released this frame; it
		// is passed to Control.Finalize_select.
		bool finalized = false;
		if (InputManager.direct_mouse_touch_interaction)
		{
			foreach (TouchLocation game_space_touch in InputManager.game_space_touches)
			{
				if (game_space_touch.State == TouchLocationState.Released)
				{
					finalized = true;
					break;
				}
			}
		}
		if (hint_sprite != null)
		{
			if (this is Scene_Title)
			{
				hint_sprite.opacity--;
			}
			else
			{
				hint_sprite.opacity -= 3;
			}
			if (hint_sprite.opacity <= 2)
			{
				hint_sprite.dispose();
				hint_sprite = null;
			}
		}
		update_all_windows();
		update_all_layers();
		Control.static_update();
		Control.Finalize_select(0, finalized, true, false);
		WindowManager.finalize_positions();
		// Setting yielding here is what makes main() return after each frame.
		sceneFiberData.yielding = true;
	}

	/// <summary>
	/// Index loop because linearized layers can be removed mid-loop; the i-- keeps the next layer
	/// from being skipped. Count is re-read on each pass, so layers added during the loop are also
	/// visited.
	/// </summary>
	public virtual void update_all_layers()
	{
		for (int i = 0; i < layers.Count; i++)
		{
			PC.tick($"Scene_Base.update_layer({i})");
			SceneLayer_Base sceneLayer_Base = layers[i];
			if (sceneLayer_Base.active)
			{
				if (sceneLayer_Base is SceneLayer_Base_Linearized)
				{
					// Linearized layers run main() directly; all others are resumed as fibers.
					sceneLayer_Base.main();
					if ((sceneLayer_Base as SceneLayer_Base_Linearized).is_terminated)
					{
						layers.Remove(sceneLayer_Base);
						OnLayerRemoved(sceneLayer_Base.player_index);
						i--;
					}
				}
				else
				{
					sceneLayer_Base.fiber_resume();
				}
			}
			PC.tock($"Scene_Base.update_layer({i})");
		}
	}

	protected virtual void OnLayerRemoved(int player_index)
	{
	}

	internal virtual void pre_terminate()
	{
	}

	/// <summary>
	/// A second call only logs. The teardown order is: freeze the screen, terminate layers not yet
	/// terminated, clear the list, then dispose windows, the viewport and the hint sprite.
	/// </summary>
	internal virtual void terminate()
	{
		if (terminated)
		{
			MyDebug.LogMessage($"Cannot terminate the same scene twice: {GetType()}");
			return;
		}
		MyDebug.LogMessage($"Terminating {GetType()}");
		// No freeze while Invalid (the scene is about to be rebuilt) or while stacked.
		if (!invalid && !stacked)
		{
			Graphics.freeze();
		}
		if (layers != null)
		{
			foreach (SceneLayer_Base layer in layers)
			{
				if (layer != null && !layer.terminated)
				{
					layer.pre_terminate();
					layer.terminate();
				}
			}
			layers.Clear();
		}
		dispose_all_windows();
		dispose_main_viewport();
		if (hint_sprite != null)
		{
			hint_sprite.dispose();
		}
		hint_sprite = null;
		terminated = true;
	}

	internal virtual void perform_transition()
	{
		Graphics.transition(transition_speed);
	}

	/// <summary>
	/// Used by both perform_transition and every fadein in this class.
	/// </summary>
	internal virtual int transition_speed => 10;

	internal virtual void create_main_viewport()
	{
		viewport = new Viewport("Scene VP");
		viewport.auto_dispose = false;
		// Message windows default to z 210 (GetZFor), which is above this viewport's z of 200.
		viewport.z = 200;
	}

	internal virtual void dispose_main_viewport()
	{
		if (viewport != null)
		{
			viewport.dispose();
		}
	}

	internal virtual void update_all_windows()
	{
		foreach (Window_Base all_window in get_all_windows())
		{
			if (all_window != null)
			{
				all_window.update();
			}
		}
	}

	internal virtual void QuitOperationStarted(CancelEventArgs cancelEventArgs)
	{
	}

	/// <summary>
	/// Windows are disposed first; clear_all_windows then lets the subclass drop its references.
	/// </summary>
	internal virtual void dispose_all_windows()
	{
		foreach (Window_Base all_window in get_all_windows())
		{
			if (all_window != null)
			{
				all_window.dispose();
			}
		}
		clear_all_windows();
	}

	internal virtual void return_scene()
	{
		SceneManager.@return();
	}

	internal virtual void fadeout_all()
	{
		fadeout_all(1000);
	}

	/// <summary>
	/// time is in milliseconds and is converted to frames at 60 per second: 1000 gives 60 frames.
	/// </summary>
	internal virtual void fadeout_all(int time)
	{
		Graphics.fadeout(time * 60 / 1000);
		BGM.stop();
		BGS.stop();
		ME.stop();
		Sound.StopAreaBGS();
	}

	/// <summary>
	/// Layers and ProcedureManager resume now; the scene itself is rebuilt on the next main() call
	/// through the Invalid state.
	/// </summary>
	public virtual void resume()
	{
		sceneFiberData.main_state = SceneFiberData.SceneMainState.Invalid;
		foreach (SceneLayer_Base layer in layers)
		{
			layer.resume();
		}
		ProcedureManager.resume();
	}

	/// <summary>
	/// Any previous hint sprite is disposed before the new one replaces it.
	/// </summary>
	protected Sprite show_hint_text(string text, Window_Base main_window, int window_spacing = 6)
	{
		if (hint_sprite != null)
		{
			hint_sprite.dispose();
		}
		hint_sprite = create_hint_sprite(text, main_window, window_spacing);
		return hint_sprite;
	}

	protected Sprite create_hint_sprite(string text, Window_Base main_window, int window_spacing = 6)
	{
		if (main_window == null)
		{
			throw new ArgumentNullException("main_window");
		}
		// The hint width is at least 255, even under a narrower window.
		int window_width = Math.Max(255, main_window.width);
		return main_window.create_hint_sprite(text, window_width, window_spacing);
	}

	protected List<Sprite> create_hint_sprites_on_more_lines(string text, Window_Base main_window, bool overlap)
	{
		if (main_window == null)
		{
			throw new ArgumentNullException("main_window");
		}
		// Unlike create_hint_sprite, no minimum width is applied here, and spacing is fixed at 6.
		int window_width = main_window.width;
		return main_window.create_hint_sprites_on_more_lines(text, window_width, 6, overlap);
	}

	internal virtual Viewport GetViewportFor(Window message_window)
	{
		return null;
	}

	internal virtual int GetZFor(Window message_window)
	{
		return 210;
	}

	/// <summary>
	/// The report gives the scene type, the scene's own dump, then each layer numbered from 0 with
	/// its own report.
	/// </summary>
	internal void create_scene_report(StringBuilder stringBuilder, bool for_crash_report)
	{
		stringBuilder.AppendLine($"{GetType()}");
		create_local_scene_report(stringBuilder, for_crash_report);
		int layer_index = 0;
		stringBuilder.AppendLine(string.Empty);
		stringBuilder.AppendLine("Following layers:");
		foreach (SceneLayer_Base layer in layers)
		{
			stringBuilder.AppendLine(string.Empty);
			stringBuilder.AppendLine($"{layer_index}:{layer.GetType()}");
			layer.create_local_layer_report(stringBuilder, for_crash_report);
			layer_index++;
		}
	}

	protected virtual void create_local_scene_report(StringBuilder stringBuilder, bool for_crash_report)
	{
		stringBuilder.AppendLine("TypeDescriptor log:");
		// The last argument is 10 for crash reports and 20 otherwise.
		stringBuilder.AppendLine(ObjectDumper.Dump(this, 4, 4, for_crash_report ? 10 : 20));
	}

	/// <summary>
	/// Covers the scene's windows and every layer's windows, skipping null and disposed ones.
	/// </summary>
	internal virtual void update_back_filename()
	{
		foreach (Window_Base all_window in get_all_windows())
		{
			if (all_window != null && !all_window.disposed)
			{
				all_window.update_back_filename();
			}
		}
		foreach (SceneLayer_Base layer in layers)
		{
			if (layer == null)
			{
				continue;
			}
			foreach (Window_Base item in layer.get_all_windows())
			{
				if (item != null && !item.disposed)
				{
					item.update_back_filename();
				}
			}
		}
	}
}
