/*
 * Gathers mouse, touch and gamepad input each frame, turns it into game commands, and passes it to
 * registered handler objects. Handlers are grouped per input index into numbered slots, and the
 * per-frame loops scan those slots. Most state is kept as a current/previous pair (gamepads and
 * oldGamepads, mouse and oldMouse, touch lists, back button), so press, trigger, hold and release
 * are worked out by comparing the two. Per-player sleep counters, repeat counters and
 * already-triggered sets are shared between update and the query methods. init has to run before
 * update because it creates the gamepad arrays and per-player collections. update(true) runs once
 * per frame: it polls the mouse, then touch, then gamepads, and stops at the first source that
 * handles the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PELRILOR.Base;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace PELRILOR.Input
{
	/// <summary>
	/// Handler lists are indexed by (int)OperationType. The casts in this class show which
	/// operation kind each slot holds: 1 drags, 2 double clicks, 3 triggers, 4 hotkeys, 5 clicks, 6
	/// hovers and 8 multi-purpose keys.
	/// </summary>
	public static class InputManager
	{
		/// <summary>
		/// Returns a new empty array on each call, so a caller can keep or change it without
		/// touching free_gamepad_index.
		/// </summary>
		public static int[] GetDefaultFreeInputIndex()
		{
			return new int[0];
		}

		/// <summary>
		/// The setter also copies the value into VirtualGamepad_Hybrid. It rebuilds the on-screen
		/// d-pad only when player 0 is in hybrid mode; in any other mode the value is just stored
		/// and used later.
		/// </summary>
		public static float inputScaleUser
		{
			get
			{
				return InputManager._inputScaleUser;
			}
			set
			{
				InputManager._inputScaleUser = value;
				VirtualGamepad_Hybrid.inputScaleUser = value;
				if (InputManager.player_to_input_mode[0] == InputMode.VirtualGamepad_Hybrid)
				{
					VirtualGamepad_Hybrid.makeDpadDests(-1, -1, -1, -1, false);
				}
			}
		}

		/// <summary>
		/// Reads the state captured by the latest update pass, not the live device. The index must
		/// fall inside the gamepads array, which Initialize_GamePad creates with four entries.
		/// </summary>
		public static bool IsConnected(int i)
		{
			return InputManager.gamepads[i].IsConnected;
		}

		/// <summary>
		/// A counter of 0 or more means the player is asleep. Every counter starts at 0, so each
		/// player reads as sleeping until the first update moves its counter to -1.
		/// </summary>
		public static bool sleeping(int player_index)
		{
			return InputManager._sleeping[player_index] >= 0;
		}

		public static void change_player_input_method(int player_index, InputMode mode)
		{
			InputManager.player_to_input_mode[player_index] = mode;
			// The direct mouse/touch flag always follows player 0's mode, whichever player
			// changed. It is set only when every bit of InputMode.Mouse is present in that mode.
			InputManager.direct_mouse_touch_interaction = ((InputManager.player_to_input_mode[0] & InputMode.Mouse) == InputMode.Mouse);
		}

		public static bool should_show_button_hints(int player_index)
		{
			// Hints show only while the player's last-used input is a keyboard or a physical
			// gamepad. The virtual gamepad and None both return false.
			return InputManager.favoriteInput[player_index] == InputMode.Keyboard || InputManager.favoriteInput[player_index] == InputMode.Gamepad;
		}

		/// <summary>
		/// Registers an operation under an owner key and makes it reachable by the polling loops.
		/// Each owner has its own list, and a repeat of the same operation for that owner is
		/// ignored. The operation is filed in the slot for its input index and type. Trigger and
		/// multi-purpose operations also widen the monitored key, button and back-button sets,
		/// which the polling loops use as a first filter.
		/// </summary>
		public static void AddHandler(InputOperation operation, object owner)
		{
			object lockHandlers = InputManager.LockHandlers;
			// The same lock guards detach, pause and restore. Monitor locks are re-entrant, so
			// RestoreHandlers can call this method while it already holds the lock.
			lock (lockHandlers)
			{
				List<InputOperation> owner_handlers;
				if (!InputManager.registered_handlers.TryGetValue(owner, out owner_handlers))
				{
					owner_handlers = new List<InputOperation>();
					InputManager.registered_handlers[owner] = owner_handlers;
				}
				// The duplicate check only looks at this owner's list. The same operation added
				// under two owners is inserted twice into the slot list.
				if (owner_handlers.Contains(operation))
				{
					return;
				}
				owner_handlers.Add(operation);
				if (owner == (object)"DebugView" && operation.input_index != 0)
				{
					global::System.Diagnostics.Debugger.Break();
				}
				// Needs initialize_handlers_arrays to have built this input's slot array. An
				// input_index past the end of the array throws IndexOutOfRangeException.
				List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[operation.input_index];
				handlers_by_type[(int)operation.type].Add(operation);
				switch (operation.type)
				{
				case OperationType.Trigger:
				{
					TriggerOperation triggerOperation = (TriggerOperation)operation;
					if (triggerOperation.keys != null)
					{
						// monitored_keys keeps one entry per registration, so a key shared by two
						// operations appears twice. Detaching one operation removes only one of
						// those entries.
						InputManager.monitored_keys.AddRange(triggerOperation.keys);
					}
					// Button masks are OR-ed per input index. Example: one handler on A and
					// another on B leave A|B monitored for that input.
					InputManager.monitored_buttons[triggerOperation.input_index] |= triggerOperation.buttons;
					InputManager.monitored_backbutton |= triggerOperation.backbutton;
					return;
				}
				case OperationType.MultiPurposeKey:
				{
					MultiPurposeKeyOperation multiPurposeKeyOperation = (MultiPurposeKeyOperation)operation;
					if (multiPurposeKeyOperation.keys != null)
					{
						InputManager.monitored_keys.AddRange(multiPurposeKeyOperation.keys);
					}
					InputManager.monitored_buttons[multiPurposeKeyOperation.input_index] |= multiPurposeKeyOperation.buttons;
					InputManager.monitored_backbutton |= multiPurposeKeyOperation.backbutton;
					return;
				}
				case OperationType.Hotkey:
				{
					// Only the first modifier is recorded, once. The matching operations
					// themselves are found later by scanning slot 4.
					HotkeyOperation hotkeyOperation = (HotkeyOperation)operation;
					if (!InputManager.monitored_hotkeys.Contains(hotkeyOperation.modifier1))
					{
						InputManager.monitored_hotkeys.Add(hotkeyOperation.modifier1);
					}
					return;
				}
				}
			}
		}

		/// <summary>
		/// Removes every operation the owner registered and undoes its monitored-set additions. The
		/// owner's operations are taken out of the slot lists of the input mapped to player_index.
		/// Disposable operations are disposed only when dispose is true. A player index past the
		/// end of the mapping returns without doing anything.
		/// </summary>
		public static void DetachAllHandlersFrom(object owner, int player_index = 0, bool dispose = false)
		{
			if (player_index >= InputManager.player_to_input_index.Length)
			{
				return;
			}
			int input_index = InputManager.player_to_input_index[player_index];
			object lockHandlers = InputManager.LockHandlers;
			lock (lockHandlers)
			{
				List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[input_index];
				List<InputOperation> owner_handlers;
				if (InputManager.registered_handlers.TryGetValue(owner, out owner_handlers))
				{
					// Loops over a copy because the owner's own list is changed inside the loop.
					// Removing from the list being enumerated would throw
					// InvalidOperationException.
					foreach (InputOperation inputOperation in owner_handlers.ToArray())
					{
						owner_handlers.Remove(inputOperation);
						if (inputOperation.type == OperationType.Trigger)
						{
							TriggerOperation triggerOperation = (TriggerOperation)inputOperation;
							if (triggerOperation.keys != null)
							{
								foreach (Keys key in triggerOperation.keys)
								{
									// List.Remove drops one occurrence, matching the single
									// AddRange entry this registration added.
									InputManager.monitored_keys.Remove(key);
								}
							}
							InputManager.monitored_buttons[triggerOperation.input_index] &= ~triggerOperation.buttons;
							InputManager.monitored_backbutton &= !triggerOperation.backbutton;
						}
						else if (inputOperation.type == OperationType.MultiPurposeKey)
						{
							MultiPurposeKeyOperation multiPurposeKeyOperation = (MultiPurposeKeyOperation)inputOperation;
							if (multiPurposeKeyOperation.keys != null)
							{
								foreach (Keys key in multiPurposeKeyOperation.keys)
								{
									InputManager.monitored_keys.Remove(key);
								}
							}
							InputManager.monitored_buttons[multiPurposeKeyOperation.input_index] &= ~multiPurposeKeyOperation.buttons;
							InputManager.monitored_backbutton &= !multiPurposeKeyOperation.backbutton;
						}
						handlers_by_type[(int)inputOperation.type].Remove(inputOperation);
						if (dispose && inputOperation.Disposable)
						{
							inputOperation.Dispose();
						}
					}
					// The owner's key is dropped, so a later AddHandler for the same owner starts
					// a new list.
					InputManager.registered_handlers.Remove(owner);
				}
				// Hotkeys are not counted per registration, so the list is rebuilt from scratch
				// from slot 4 of every input. Distinct applies only within each input, so a
				// modifier used on two inputs is listed twice.
				InputManager.monitored_hotkeys.Clear();
				for (int j = 0; j < InputManager.handlers_by_input_and_type.Length; j++)
				{
					InputManager.monitored_hotkeys.AddRange((from x in InputManager.handlers_by_input_and_type[j][4]
					select (x as HotkeyOperation).modifier1).Distinct<Keys>());
				}
			}
		}

		/// <summary>
		/// Takes every registered handler out of play and keeps a copy under pause_owner, so
		/// RestoreHandlers can bring them back. A second call with the same pause_owner does
		/// nothing while its snapshot exists, so nested pauses need different owner objects.
		/// </summary>
		public static void PauseAllHandlers(object pause_owner, int player_index)
		{
			int num = InputManager.player_to_input_index[player_index];
			object lockHandlers = InputManager.LockHandlers;
			lock (lockHandlers)
			{
				if (!InputManager.paused_handlers.ContainsKey(pause_owner))
				{
					// The snapshot is built before detaching. DetachAllHandlersFrom removes
					// dictionary entries, which would break enumeration of registered_handlers,
					// and each list is copied with ToList because detaching empties the original.
					List<KeyValuePair<object, List<InputOperation>>> snapshot = new List<KeyValuePair<object, List<InputOperation>>>();
					foreach (KeyValuePair<object, List<InputOperation>> keyValuePair in InputManager.registered_handlers)
					{
						snapshot.Add(new KeyValuePair<object, List<InputOperation>>(keyValuePair.Key, keyValuePair.Value.ToList<InputOperation>()));
					}
					foreach (KeyValuePair<object, List<InputOperation>> keyValuePair2 in snapshot)
					{
						InputManager.DetachAllHandlersFrom(keyValuePair2.Key, player_index, false);
					}
					InputManager.paused_handlers.Add(pause_owner, snapshot);
					// Clears any owner entries left after detaching, so only handlers added after
					// the pause are active.
					InputManager.registered_handlers.Clear();
				}
			}
		}

		/// <summary>
		/// Ends a pause. It first detaches anything registered under pause_owner itself while
		/// paused, then re-adds each saved operation through AddHandler, which rebuilds the
		/// monitored keys, buttons and hotkeys. With no snapshot for this owner, only the detach
		/// happens.
		/// </summary>
		public static void RestoreHandlers(object pause_owner, int player_index)
		{
			object lockHandlers = InputManager.LockHandlers;
			lock (lockHandlers)
			{
				InputManager.DetachAllHandlersFrom(pause_owner, player_index, false);
				InputManager.registered_handlers.Remove(pause_owner);
				object paused;
				if (InputManager.paused_handlers.TryGetValue(pause_owner, out paused))
				{
					// paused_handlers stores its values as object, so any value of another type
					// would throw InvalidCastException here.
					List<KeyValuePair<object, List<InputOperation>>> snapshot = (List<KeyValuePair<object, List<InputOperation>>>)paused;
					foreach (KeyValuePair<object, List<InputOperation>> keyValuePair in snapshot)
					{
						using (List<InputOperation>.Enumerator enumerator2 = keyValuePair.Value.GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								InputOperation input_operation = enumerator2.Current;
								InputManager.AddHandler(input_operation, keyValuePair.Key);
							}
						}
					}
					// Dropping the snapshot lets a later PauseAllHandlers with the same owner take
					// a new one.
					InputManager.paused_handlers.Remove(pause_owner);
				}
			}
		}

		/// <summary>
		/// TV mode forces the touch UI flags to their non-hybrid values. Every platform then
		/// enables the gesture set that update_gestures reads each frame.
		/// </summary>
		private static void Initialize_Touch()
		{
			if (ApplicationSettings.TVMode)
			{
				InputManager.touch_friendly_ui = false;
				InputManager.hybrid_ui = false;
				InputManager.touch_interaction_ui = true;
				InputManager.touch_zoom_ui = false;
			}
			TouchPanel.EnabledGestures = (GestureType.Tap | GestureType.DoubleTap | GestureType.FreeDrag | GestureType.Pinch | GestureType.Flick | GestureType.DragComplete);
		}

		/// <summary>
		/// Resets input to a known state for the given game. It recomputes the input bitmask,
		/// creates per-player trigger and repeat collections for MultiplayerSettings.maxPlayers,
		/// and disposes and drops every registered handler. It then rebuilds the slot arrays and
		/// monitored sets, and finally captures the first device states.
		/// </summary>
		public static void init(Microsoft.Xna.Framework.Game ingame)
		{
			InputManager.on_player_to_input_index_changed();
			InputManager.game = ingame;
			for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
			{
				InputManager.already_triggered[i] = new HashSet<Command>();
				InputManager.command_repeats_array[i] = new Dictionary<Command, int>();
				InputManager.command_repeats_press_array[i] = new Dictionary<Command, bool>();
			}
			// Cached so that update can mark every command as already triggered on the frame a
			// sleep ends.
			InputManager.command_values = (Command[])Enum.GetValues(typeof(Command));
			// Re-applies player 0's current mode, so the direct mouse/touch flag matches it.
			InputManager.change_player_input_method(0, InputManager.player_to_input_mode[0]);
			foreach (KeyValuePair<object, List<InputOperation>> keyValuePair in InputManager.registered_handlers)
			{
				foreach (InputOperation inputOperation in keyValuePair.Value)
				{
					if (inputOperation != null && inputOperation.Disposable)
					{
						inputOperation.Dispose();
					}
				}
			}
			foreach (List<InputOperation> list in InputManager.registered_handlers.Values)
			{
				list.Clear();
			}
			InputManager.registered_handlers.Clear();
			InputManager.initialize_handlers_arrays();
			// monitored_buttons gets four entries whatever maxPlayers is, so its valid input
			// indices are 0 to 3.
			InputManager.monitored_buttons = new Buttons[4];
			for (int j = 0; j < InputManager.monitored_buttons.Length; j++)
			{
				InputManager.monitored_buttons[j] = 0;
			}
			InputManager.monitored_keys = new List<Keys>();
			InputManager.monitored_hotkeys = new List<Keys>();
			InputManager.Initialize_Touch();
			InputManager.Initialize_Mouse();
			InputManager.Initialize_Keyboard();
			InputManager.Initialize_GamePad();
		}

		/// <summary>
		/// Disposes every registered and paused operation that is Disposable, empties those
		/// collections, and gives each input ten new empty slot lists. Anything registered before
		/// this call is lost, so callers must register handlers again afterwards.
		/// </summary>
		private static void initialize_handlers_arrays()
		{
			if (InputManager.registered_handlers != null)
			{
				foreach (List<InputOperation> list in InputManager.registered_handlers.Values)
				{
					if (list != null)
					{
						foreach (InputOperation inputOperation in list)
						{
							if (inputOperation != null && inputOperation.Disposable)
							{
								inputOperation.Dispose();
							}
						}
						list.Clear();
					}
				}
				InputManager.registered_handlers.Clear();
			}
			if (InputManager.paused_handlers != null)
			{
				foreach (object paused in InputManager.paused_handlers.Values)
				{
					List<KeyValuePair<object, List<InputOperation>>> snapshot = (List<KeyValuePair<object, List<InputOperation>>>)paused;
					if (snapshot != null)
					{
						foreach (KeyValuePair<object, List<InputOperation>> keyValuePair in snapshot)
						{
							List<InputOperation> value = keyValuePair.Value;
							if (value != null)
							{
								foreach (InputOperation inputOperation in value)
								{
									if (inputOperation != null && inputOperation.Disposable)
									{
										inputOperation.Dispose();
									}
								}
								value.Clear();
							}
						}
						snapshot.Clear();
					}
				}
				InputManager.paused_handlers.Clear();
			}
			for (int i = 0; i < InputManager.handlers_by_input_and_type.Length; i++)
			{
				// Ten slots per input, indexed by OperationType. A type value of ten or more would
				// throw in AddHandler.
				List<InputOperation>[] array = new List<InputOperation>[10];
				for (int j = 0; j < array.Length; j++)
				{
					array[j] = new List<InputOperation>();
				}
				InputManager.handlers_by_input_and_type[i] = array;
			}
		}

		/// <summary>
		/// Returns to a single player with the identity input mapping and clears the free gamepad
		/// list. It picks player 0's mode and the gamepad mapping using the same three cases as
		/// configure_multiplayer_controller_config. When the arrays disagree with maxPlayers they
		/// are resized. Example: with maxPlayers 2 the mapping shrinks to {0, 1} and the bitmask
		/// drops from 15 to 3.
		/// </summary>
		public static void reset()
		{
			InputManager.PlayerCount = 1;
			InputManager.player_to_input_index = new int[] { 0, 1, 2, 3 };
			InputManager.on_player_to_input_index_changed();
			MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString<int>(), MyDebug.LogFlags.General);
			InputManager.free_gamepad_index = new int[0];
			if (InputManager.testing_touch)
			{
				InputManager.TouchModeChanged();
				InputManager.input_to_gamepad_index = new int[] { 0, 1, 2, 3 };
			}
			else if (InputManager.skip_gamepad_to_player_1)
			{
				InputManager.player_to_input_mode[0] = InputMode.Keyboard;
				// Input 0 maps to gamepad -1, which GamePadGetState turns into a default,
				// disconnected state. Pads shift down by one, so input 1 reads gamepad 0.
				InputManager.input_to_gamepad_index = new int[] { -1, 0, 1, 2 };
			}
			else
			{
				InputManager.player_to_input_mode[0] = InputMode.MouseKeyboardGamepad;
				InputManager.input_to_gamepad_index = new int[] { 0, 1, 2, 3 };
			}
			// The mapping was just set to four entries, so this runs whenever maxPlayers is below
			// four, or when the mode array is shorter than maxPlayers.
			if (InputManager.player_to_input_index.Length > MultiplayerSettings.maxPlayers || InputManager.player_to_input_mode.Length < MultiplayerSettings.maxPlayers)
			{
				global::System.Array.Resize<int>(ref InputManager.player_to_input_index, MultiplayerSettings.maxPlayers);
				InputManager.on_player_to_input_index_changed();
				global::System.Array.Resize<int>(ref InputManager.input_to_gamepad_index, MultiplayerSettings.maxPlayers);
				global::System.Array.Resize<InputMode>(ref InputManager.player_to_input_mode, MultiplayerSettings.maxPlayers);
				global::System.Array.Resize<List<InputOperation>[]>(ref InputManager.handlers_by_input_and_type, MultiplayerSettings.maxPlayers);
				global::System.Array.Resize<float>(ref InputManager.gampad_vibration_force, MultiplayerSettings.maxPlayers);
				// Rebuilding the slot arrays for the new size also disposes and drops every
				// registered handler.
				InputManager.initialize_handlers_arrays();
				// Only in touch testing with more than one player are the remaining per-player
				// arrays resized. Every player is then set to Gamepad, and each player gets new
				// repeat and trigger collections.
				if (InputManager.testing_touch && MultiplayerSettings.maxPlayers > 1)
				{
					for (int i = 0; i < InputManager.player_to_input_mode.Length; i++)
					{
						InputManager.player_to_input_mode[i] = InputMode.Gamepad;
					}
					global::System.Array.Resize<InputMode>(ref InputManager.favoriteInput, MultiplayerSettings.maxPlayers);
					for (int j = 0; j < InputManager.player_to_input_mode.Length; j++)
					{
						InputManager.favoriteInput[j] = InputMode.Gamepad;
					}
					global::System.Array.Resize<Color>(ref InputManager.player_colors, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<InputManager.NSwitchGamepadMode>(ref InputManager.gamepad_gamepadMode, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<GamePadCapabilities>(ref InputManager.gamepad_gamepadCapabilities, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<Color[]>(ref InputManager.gamepad_controller_systemcolors, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<Color[]>(ref InputManager.gamepad_controller_colors, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<int>(ref InputManager.gampad_vibration_duration, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<HashSet<Command>>(ref InputManager.already_triggered, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<Dictionary<Command, int>>(ref InputManager.command_repeats_array, MultiplayerSettings.maxPlayers);
					global::System.Array.Resize<Dictionary<Command, bool>>(ref InputManager.command_repeats_press_array, MultiplayerSettings.maxPlayers);
					for (int k = 0; k < MultiplayerSettings.maxPlayers; k++)
					{
						InputManager.already_triggered[k] = new HashSet<Command>();
						InputManager.command_repeats_array[k] = new Dictionary<Command, int>();
						InputManager.command_repeats_press_array[k] = new Dictionary<Command, bool>();
					}
					global::System.Array.Resize<int>(ref InputManager.dir4max, MultiplayerSettings.maxPlayers);
				}
			}
		}

		/// <summary>
		/// Sums 2 to the power of each mapped input index. Example: {0, 1, 2, 3} gives 1+2+4+8 =
		/// 15. A duplicate index adds its power twice ({0, 0} gives 2), and -1 adds (int)0.5 = 0.
		/// </summary>
		public static void on_player_to_input_index_changed()
		{
			InputManager.localized_multiplayer_input_state_bitwise = 0;
			for (int i = 0; i < InputManager.player_to_input_index.Length; i++)
			{
				InputManager.localized_multiplayer_input_state_bitwise += (int)global::System.Math.Pow(2.0, (double)InputManager.player_to_input_index[i]);
			}
		}

		/// <summary>
		/// In touch testing the flag is ignored and the identity gamepad mapping is set. Otherwise
		/// the flag is stored, and player 0 and the gamepad mapping are set as reset does.
		/// </summary>
		public static void configure_multiplayer_controller_config(bool disable_gp1_pl1)
		{
			if (InputManager.testing_touch)
			{
				InputManager.TouchModeChanged();
				InputManager.input_to_gamepad_index = new int[] { 0, 1, 2, 3 };
				return;
			}
			InputManager.skip_gamepad_to_player_1 = disable_gp1_pl1;
			if (InputManager.skip_gamepad_to_player_1)
			{
				InputManager.player_to_input_mode[0] = InputMode.Keyboard;
				InputManager.input_to_gamepad_index = new int[] { -1, 0, 1, 2 };
				return;
			}
			InputManager.player_to_input_mode[0] = InputMode.MouseKeyboardGamepad;
			InputManager.input_to_gamepad_index = new int[] { 0, 1, 2, 3 };
		}

		/// <summary>
		/// Turns a held command into auto-repeat: true on the first pressed frame, then true again
		/// each time the counter in command_repeats_array reaches repeat_timer_maxvalue. Example
		/// with max 15: on the first press there is no counter, so it returns true and update sets
		/// the counter to 1. Counters 1 to 14 return false while update counts them up. At 15 it
		/// returns true and update resets the counter to 1. Releasing the command lets update(true)
		/// remove the counter, so the next press fires at once.
		/// </summary>
		public static bool repeat(int player_index, Command command)
		{
			Dictionary<Command, int> repeat_counters = InputManager.command_repeats_array[player_index];
			Dictionary<Command, bool> repeat_press_marks = InputManager.command_repeats_press_array[player_index];
			CommandList commandList = InputManager.input_mapping[command];
			bool pressed = InputManager.press(player_index, command);
			if (!pressed)
			{
				return pressed;
			}
			bool repeat_waiting = repeat_counters.ContainsKey(command) && repeat_counters[command] < InputManager.repeat_timer_maxvalue;
			// The four directions share marks, so switching direction while held keeps the repeat
			// timing instead of firing at once.
			if (command == Command.LEFT || command == Command.DOWN || command == Command.RIGHT || command == Command.UP)
			{
				repeat_press_marks[Command.LEFT] = repeat_waiting;
				repeat_press_marks[Command.DOWN] = repeat_waiting;
				repeat_press_marks[Command.UP] = repeat_waiting;
				repeat_press_marks[Command.RIGHT] = repeat_waiting;
			}
			else
			{
				repeat_press_marks[command] = repeat_waiting;
			}
			return !repeat_waiting;
		}

		/// <summary>
		/// Same repeat timing as repeat, but only the command's gamepad buttons count, and the
		/// player index is passed directly as the gamepad index. A mapping with no buttons returns
		/// false.
		/// </summary>
		public static bool buttonRepeat(int player_index, Command command)
		{
			Dictionary<Command, int> repeat_counters = InputManager.command_repeats_array[player_index];
			Dictionary<Command, bool> repeat_press_marks = InputManager.command_repeats_press_array[player_index];
			CommandList commandList = InputManager.input_mapping[command];
			bool pressed = false;
			if (commandList.buttons != null)
			{
				foreach (Buttons buttons in commandList.buttons)
				{
					pressed |= InputManager.buttonPress(player_index, buttons);
				}
			}
			if (!pressed)
			{
				return pressed;
			}
			bool repeat_waiting = repeat_counters.ContainsKey(command) && repeat_counters[command] < InputManager.repeat_timer_maxvalue;
			if (command == Command.LEFT || command == Command.DOWN || command == Command.RIGHT || command == Command.UP)
			{
				repeat_press_marks[Command.LEFT] = repeat_waiting;
				repeat_press_marks[Command.DOWN] = repeat_waiting;
				repeat_press_marks[Command.UP] = repeat_waiting;
				repeat_press_marks[Command.RIGHT] = repeat_waiting;
			}
			else
			{
				repeat_press_marks[command] = repeat_waiting;
			}
			return !repeat_waiting;
		}

		/// <summary>
		/// Edge test: true when any mapped button was pressed this frame, the keyboard path reports
		/// a trigger, or the back button was clicked if the mapping allows it. With trigger_once, a
		/// command that fired is ignored for the rest of the frame; update clears that set each
		/// frame once the player is awake.
		/// </summary>
		public static bool trigger(int player_index, Command command, bool trigger_once = true)
		{
			if (trigger_once && InputManager.already_triggered[player_index].Contains(command))
			{
				return false;
			}
			// The Dictionary indexer throws KeyNotFoundException for a command missing from
			// input_mapping. The null check only covers a command mapped to null.
			CommandList commandList = InputManager.input_mapping[command];
			if (commandList == null)
			{
				return false;
			}
			int input_index = InputManager.player_to_input_index[player_index];
			bool triggered = false;
			foreach (Buttons gai_button in commandList.buttons)
			{
				triggered |= InputManager.buttonClick(input_index, gai_button);
			}
			triggered |= InputManager.keyboardTrigger(input_index, commandList);
			if (commandList.backButton)
			{
				triggered |= InputManager.clickBackbutton();
			}
			if (trigger_once && triggered)
			{
				InputManager.already_triggered[player_index].Add(command);
			}
			return triggered;
		}

		/// <summary>
		/// True on the frame any mapped button goes from down to up, or the keyboard path reports a
		/// release. It has no once-per-frame guard.
		/// </summary>
		public static bool release(int player_index, Command command)
		{
			CommandList commandList = InputManager.input_mapping[command];
			if (commandList == null)
			{
				return false;
			}
			int input_index = InputManager.player_to_input_index[player_index];
			bool released = false;
			foreach (Buttons gai_button in commandList.buttons)
			{
				released |= InputManager.buttonRelease(input_index, gai_button);
			}
			released |= InputManager.keyboardRelease(input_index, commandList);
			return released;
		}

		private static bool clickBackbutton()
		{
			// Completes on release: true when the back button was down in the previous
			// Update_Touch and is up now.
			return !InputManager.BackButtonPressed && InputManager.oldBackButtonPressed;
		}

		/// <summary>
		/// Level test: true while any mapped button is down. The range check gives a clear message
		/// in place of an array error from the mapping lookup below.
		/// </summary>
		public static bool press(int player_index, Command command)
		{
			if (player_index < 0 || player_index >= InputManager.player_to_input_index.Length)
			{
				throw new IndexOutOfRangeException(string.Format("player index was {0} there are {1} gamepads", player_index, InputManager.player_to_input_index.Length));
			}
			CommandList commandList = InputManager.input_mapping[command];
			int input_index = InputManager.player_to_input_index[player_index];
			bool pressed = false;
			foreach (Buttons b in commandList.buttons)
			{
				pressed |= InputManager.buttonPress(input_index, b);
			}
			pressed |= InputManager.keyboardPress(input_index, commandList);
			return pressed;
		}

		/// <summary>
		/// Without the main flag, update only advances repeat counters; it does not poll any device
		/// or change sleep counters.
		/// </summary>
		public static void update()
		{
			InputManager.update(false);
		}

		/// <summary>
		/// Advances repeat timers. When main is true it also removes stale timers, polls devices
		/// and steps each player's sleep counter.
		/// </summary>
		public static void update(bool main)
		{
			for (int i = 0; i < InputManager.PlayerCount; i++)
			{
				Dictionary<Command, int> dictionary = InputManager.command_repeats_array[i];
				using (Dictionary<Command, bool>.KeyCollection.Enumerator enumerator = InputManager.command_repeats_press_array[i].Keys.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Command command = enumerator.Current;
						// Each command marked by repeat in the last pass advances: a missing
						// counter, or one that reached the maximum, restarts at 1; otherwise it
						// goes up by one.
						if (!dictionary.ContainsKey(command) || dictionary[command] >= InputManager.repeat_timer_maxvalue)
						{
							dictionary[command] = 1;
						}
						else
						{
							dictionary[command]++;
						}
					}
				}
			}
			if (!main)
			{
				return;
			}
			for (int j = 0; j < InputManager.PlayerCount; j++)
			{
				// The scratch buffer holds ten commands, so each player can have at most ten live
				// counters here or CopyTo throws ArgumentException.
				InputManager.command_repeats_array[j].Keys.CopyTo(InputManager.keys, 0);
				for (int k = 0; k < InputManager.command_repeats_array[j].Keys.Count; k++)
				{
					// Counters for commands not marked since the last clear are removed, which
					// restarts the repeat timing on the next press. Counters for the default
					// Command value are never removed here, and each scratch entry is reset to
					// EMPTY after use.
					if (InputManager.keys[k] != default(Command) && !InputManager.command_repeats_press_array[j].ContainsKey(InputManager.keys[k]))
					{
						InputManager.command_repeats_array[j].Remove(InputManager.keys[k]);
					}
					InputManager.keys[k] = Command.EMPTY;
				}
				InputManager.command_repeats_press_array[j].Clear();
			}
			// Sources are polled in a fixed order and later ones are skipped once one handles
			// input. If the mouse handles it, Update_Touch does not run, so the back button and
			// touch lists keep last frame's values. If the mouse or touch handles it, the gamepad
			// arrays are not swapped, so edge tests compare the same pair as the frame before.
			bool handled = false;
			if (!handled)
			{
				handled = InputManager.Update_Mouse();
			}
			if (!handled)
			{
				handled = InputManager.Update_Touch();
			}
			if (!handled)
			{
				handled = InputManager.Update_Gamepad(true);
			}
			for (int l = 0; l < InputManager.PlayerCount; l++)
			{
				// While asleep, the counter counts down and the player's inputs are blanked every
				// frame, so nothing held shows up as a press. Only player 0 owns the keyboard
				// state.
				if (InputManager._sleeping[l] > 0)
				{
					InputManager._sleeping[l]--;
					if (l == 0)
					{
						InputManager.keyboard = default(KeyboardState);
						InputManager.oldKeyboard = default(KeyboardState);
					}
					InputManager.cleanGamepad(InputManager.player_to_input_index[l]);
					InputManager.oldBackButtonPressed = false;
				}
				else if (InputManager._sleeping[l] == 0)
				{
					InputManager._sleeping[l]--;
					foreach (Command command3 in InputManager.command_values)
					{
						InputManager.already_triggered[l].Add(command3);
					}
				}
				else
				{
					// Once awake, the once-per-frame trigger guard is emptied at the end of every
					// update(true).
					InputManager.already_triggered[l].Clear();
				}
			}
		}

		/// <summary>
		/// Blanks both current and previous pad state for this index. A connected pad gets a state
		/// built from neutral sticks, triggers, buttons and d-pad, while a disconnected one gets
		/// the default state.
		/// </summary>
		private static void cleanGamepad(int i)
		{
			if (InputManager.gamepads[i].IsConnected)
			{
				InputManager.gamepads[i] = new GamePadState(default(GamePadThumbSticks), default(GamePadTriggers), default(GamePadButtons), default(GamePadDPad));
			}
			else
			{
				InputManager.gamepads[i] = default(GamePadState);
			}
			if (InputManager.oldGamepads[i].IsConnected)
			{
				InputManager.oldGamepads[i] = new GamePadState(default(GamePadThumbSticks), default(GamePadTriggers), default(GamePadButtons), default(GamePadDPad));
				return;
			}
			InputManager.oldGamepads[i] = default(GamePadState);
		}

		/// <summary>
		/// Blocks the player's input for a number of update frames and clears the stored states at
		/// once. frames == -1 only shortens a running sleep to one more frame. Otherwise the longer
		/// of the current and requested counts is kept, so a short sleep never cuts a long one
		/// short. Note that cleanGamepad is given the player index directly as the gamepad index.
		/// </summary>
		public static void sleep(int player_index, int frames = 10)
		{
			InputManager.clicked_outside_window = false;
			if (frames == -1)
			{
				if (InputManager._sleeping[player_index] > 0)
				{
					InputManager._sleeping[player_index] = 1;
				}
				return;
			}
			InputManager._sleeping[player_index] = global::System.Math.Max(InputManager._sleeping[player_index], frames);
			if (player_index == 0)
			{
				InputManager.keyboard = default(KeyboardState);
				InputManager.oldKeyboard = default(KeyboardState);
			}
			InputManager.cleanGamepad(player_index);
			if (player_index == 0)
			{
				// Player 0's mouse is reset with its scroll value kept, so mouse_wheel reports no
				// change and not a jump. Both touch lists are emptied as well.
				int scrollWheelValue = InputManager.mouse.ScrollWheelValue;
				InputManager.mouse = new MouseState(0, 0, scrollWheelValue, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
				InputManager.oldMouse = new MouseState(0, 0, scrollWheelValue, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
				InputManager._game_space_touches.Clear();
				InputManager.old_game_space_touches.Clear();
			}
		}

		/// <summary>
		/// Setting content_loaded lets draw run. Before this, draw returns without drawing.
		/// </summary>
		public static void CreateTouchRectanglesAndPauseButton()
		{
			VirtualGamepad_Hybrid.CreateTouchRectangles();
			InputManager.CreatePauseButton();
			InputManager.content_loaded = true;
		}

		private static void CreateCrashButton()
		{
			float button_size = 50f;
			int button_size_px = (int)button_size;
			InputManager.ButtonCrashDestCountourRect = new Rectangle(GraphicSettings.render_width - 100, 6 + GraphicSettings.safezone_offset_top_px, button_size_px, button_size_px);
			InputManager.ButtonCrashDestPressedRect = InputManager.ButtonCrashDestCountourRect;
		}

		/// <summary>
		/// Builds a 50-pixel square pause icon inset 6 pixels from the safe zone's top-left corner.
		/// The hit rectangle runs from the screen origin to the icon's bottom-right corner, so taps
		/// in the corner margin also count. Example: with zero safe-zone offsets the icon is (6, 6,
		/// 50, 50) and the hit area is (0, 0, 56, 56).
		/// </summary>
		private static void CreatePauseButton()
		{
			float button_size = 50f;
			int button_size_px = (int)button_size;
			InputManager.ButtonPauseDestCountourRect = new Rectangle(6 + GraphicSettings.safezone_offset_left_px, 6 + GraphicSettings.safezone_offset_top_px, button_size_px, button_size_px);
			InputManager.ButtonPauseDestPressedRect = new Rectangle(0, 0, InputManager.ButtonPauseDestCountourRect.Right, InputManager.ButtonPauseDestCountourRect.Bottom);
		}

		/// <summary>
		/// Has an effect only in touch testing. While the flag is set, Update_Gamepad ignores the
		/// virtual pad and draw hides it.
		/// </summary>
		public static void disableVirtualControls()
		{
			if (InputManager.testing_touch)
			{
				InputManager.hybridgamepad_deactivated = true;
			}
		}

		/// <summary>
		/// Acts only in touch testing, and only when the controls are actually switched off. It
		/// also leaves the pause menu state and re-registers the pause click; AddHandler ignores
		/// that if the click is still registered.
		/// </summary>
		public static void enableVirtualControls()
		{
			if (!InputManager.testing_touch)
			{
				return;
			}
			if (!InputManager.hybridgamepad_deactivated)
			{
				return;
			}
			InputManager.hybridgamepad_deactivated = false;
			InputManager.on_pause_menu = false;
			InputManager.add_handlers_pause();
		}

		/// <summary>
		/// Registers the shared pause click under the owner "InputManager". Detaching that owner
		/// removes it again.
		/// </summary>
		public static void add_handlers_pause()
		{
			InputManager.pause_op.SetStatic();
			InputManager.AddHandler(InputManager.pause_op, "InputManager");
		}

		public static void add_handlers_crash()
		{
			InputManager.crash_op.SetStatic();
			InputManager.AddHandler(InputManager.crash_op, "InputManager");
		}

		/// <summary>
		/// The pause flag turns off both the hit test in pauseButtonPressedCheck and the icon drawn
		/// by Draw_pause.
		/// </summary>
		public static void disablePause()
		{
			InputManager.pause_deactivated = true;
		}

		public static void enablePause()
		{
			InputManager.pause_deactivated = false;
		}

		/// <summary>
		/// A hit inside the pause area sets BackButtonPressed. At the next Update_Touch that value
		/// becomes oldBackButtonPressed, and if the pad's Back is up, clickBackbutton reports a
		/// back click that frame.
		/// </summary>
		private static bool pauseButtonPressedCheck(Vector2 pos)
		{
			if (InputManager.pause_deactivated)
			{
				return false;
			}
			if (InputManager.ButtonPauseDestPressedRect.Contains(pos))
			{
				InputManager.BackButtonPressed = true;
				return true;
			}
			return false;
		}

		private static bool crashButtonPressedCheck(Vector2 pos)
		{
			if (InputManager.ButtonCrashDestPressedRect.Contains(pos) && !ApplicationSettings.is_editor)
			{
				throw new Exception("TEST");
			}
			return false;
		}

		/// <summary>
		/// Draws only after CreateTouchRectanglesAndPauseButton. The virtual pad is drawn for
		/// player 0 in hybrid mode unless it is switched off, and the pause icon only when
		/// hybrid_ui is set.
		/// </summary>
		public static void draw(SpriteBatch SpriteBatch)
		{
			if (!InputManager.content_loaded)
			{
				return;
			}
			InputMode inputMode = InputManager.player_to_input_mode[0];
			if (inputMode == InputMode.VirtualGamepad_Hybrid && !InputManager.hybridgamepad_deactivated)
			{
				VirtualGamepad_Hybrid.Draw(InputManager.move_texture, SpriteBatch, InputManager.gamepads[0]);
			}
			if (InputManager.hybrid_ui)
			{
				InputManager.Draw_pause(SpriteBatch);
			}
		}

		private static void Draw_pause(SpriteBatch SpriteBatch)
		{
			if (InputManager.pause_deactivated)
			{
				return;
			}
			// Both icons use the same 43 by 41 source region, scaled into the contour rectangle:
			// the play icon while the pause menu is open, the pause icon otherwise.
			if (InputManager.on_pause_menu)
			{
				SpriteBatch.Draw(InputManager.play_texture, InputManager.ButtonPauseDestCountourRect, new Rectangle?(new Rectangle(0, 0, 43, 41)), InputManager.pauseColor, 0f, Vector2.Zero, SpriteEffects.None, 0f);
				return;
			}
			SpriteBatch.Draw(InputManager.pause_texture, InputManager.ButtonPauseDestCountourRect, new Rectangle?(new Rectangle(0, 0, 43, 41)), InputManager.pauseColor, 0f, Vector2.Zero, SpriteEffects.None, 0f);
		}

		private static void Draw_crash(SpriteBatch SpriteBatch)
		{
			if (InputManager.ButtonCrashDestCountourRect.Width == 0)
			{
				InputManager.CreateCrashButton();
			}
			SpriteBatch.Draw(InputManager.pause_texture, InputManager.ButtonCrashDestCountourRect, new Rectangle?(new Rectangle(0, 0, 43, 41)), InputManager.pauseColor, 0f, Vector2.Zero, SpriteEffects.None, 0f);
		}

		/// <summary>
		/// Returns a numpad-style direction (4 left, 6 right, 8 up, 2 down, 0 none) from the
		/// command mapping. When several are held, the order of the checks picks one: left, then
		/// right, then up, then down.
		/// </summary>
		public static int dir4(int player_index)
		{
			if (InputManager._sleeping[player_index] > 0)
			{
				return 0;
			}
			if (InputManager.press(player_index, Command.LEFT))
			{
				return 4;
			}
			if (InputManager.press(player_index, Command.RIGHT))
			{
				return 6;
			}
			if (InputManager.press(player_index, Command.UP))
			{
				return 8;
			}
			if (InputManager.press(player_index, Command.DOWN))
			{
				return 2;
			}
			return 0;
		}

		/// <summary>
		/// Returns a numpad-style direction from 1 to 9, or 0. When the left stick is past the
		/// sensitivity threshold, the stick wins and dir4max records the closest of the four
		/// cardinal directions; otherwise the mapped commands are combined.
		/// </summary>
		public static int dir8(int player_index)
		{
			if (InputManager._sleeping[player_index] > 0)
			{
				return 0;
			}
			InputManager.dir4max[player_index] = 0;
			Vector2 left = InputManager.gamepads[InputManager.player_to_input_index[player_index]].ThumbSticks.Left;
			if (left.Length() > InputManager.GamePadStickSensibility)
			{
				int best_dir = 0;
				float best_dot = 0f;
				float best_dot4 = 0f;
				// Picks the direction vector with the largest dot product. Example: stick (0.8,
				// 0.1) is long enough; direction 6 scores 0.8, 9 scores 0.61*0.8+0.61*0.1 = 0.549
				// and 3 scores 0.427, so 6 wins. Slot 5 is the zero vector and always scores 0, so
				// it is never picked.
				for (int i = 1; i < 10; i++)
				{
					float dot = Vector2.Dot(left, InputManager.dirs[i - 1]);
					if (dot > best_dot)
					{
						best_dir = i;
						best_dot = dot;
					}
					// Only even values (2, 4, 6, 8) are cardinal directions, so dir4max gets the
					// best of those even when a diagonal wins overall.
					if (i % 2 == 0 && dot > best_dot4)
					{
						InputManager.dir4max[player_index] = i;
						best_dot4 = dot;
					}
				}
				return best_dir;
			}
			// Up is checked before down, so holding both falls into the up branch. Diagonals
			// follow the numpad layout: 7 and 9 above, 1 and 3 below.
			if (InputManager.press(player_index, Command.UP))
			{
				if (InputManager.press(player_index, Command.LEFT))
				{
					return 7;
				}
				if (InputManager.press(player_index, Command.RIGHT))
				{
					return 9;
				}
				return 8;
			}
			else
			{
				if (!InputManager.press(player_index, Command.DOWN))
				{
					if (InputManager.press(player_index, Command.LEFT))
					{
						return 4;
					}
					if (InputManager.press(player_index, Command.RIGHT))
					{
						return 6;
					}
					return 0;
				}
				if (InputManager.press(player_index, Command.LEFT))
				{
					return 1;
				}
				if (InputManager.press(player_index, Command.RIGHT))
				{
					return 3;
				}
				return 2;
			}
		}

		/// <summary>
		/// Same best-dot-product choice as dir8 but on the right stick, with no d-pad fallback and
		/// no dir4max update.
		/// </summary>
		public static int dir8_alt(int player_index)
		{
			if (InputManager._sleeping[player_index] > 0)
			{
				return 0;
			}
			Vector2 right = InputManager.gamepads[InputManager.player_to_input_index[player_index]].ThumbSticks.Right;
			if (right.Length() > InputManager.GamePadStickSensibility)
			{
				int best_dir = 0;
				float best_dot = 0f;
				for (int i = 1; i < 10; i++)
				{
					float dot = Vector2.Dot(right, InputManager.dirs[i - 1]);
					if (dot > best_dot)
					{
						best_dir = i;
						best_dot = dot;
					}
				}
				return best_dir;
			}
			return 0;
		}

		/// <summary>
		/// Looks up the name in string_to_command. A name not in that table throws
		/// KeyNotFoundException from the Dictionary indexer.
		/// </summary>
		internal static bool press(int player_index, string p)
		{
			return InputManager.press(player_index, InputManager.string_to_command[p]);
		}

		internal static bool trigger(int player_index, string p)
		{
			return InputManager.trigger(player_index, InputManager.string_to_command[p], true);
		}

		/// <summary>
		/// Disposes the three textures and rebuilds the touch rectangles and pause button. The
		/// texture fields still point at the disposed objects afterwards.
		/// </summary>
		public static void resume()
		{
			if (InputManager.move_texture != null)
			{
				InputManager.move_texture.Dispose();
			}
			if (InputManager.pause_texture != null)
			{
				InputManager.pause_texture.Dispose();
			}
			if (InputManager.play_texture != null)
			{
				InputManager.play_texture.Dispose();
			}
			InputManager.CreateTouchRectanglesAndPauseButton();
		}

		public static bool Is_GamePadConnected(int player_index)
		{
			// ElementAtOrDefault gives a default, disconnected state for an index outside the
			// array instead of throwing.
			return InputManager.gamepads.ElementAtOrDefault(player_index).IsConnected;
		}

		/// <summary>
		/// Always four slots, both current and previous, each starting as the default disconnected
		/// state.
		/// </summary>
		public static void Initialize_GamePad()
		{
			InputManager.oldGamepads = new GamePadState[4];
			InputManager.gamepads = new GamePadState[4];
			for (int i = 0; i < 4; i++)
			{
				InputManager.gamepads[i] = default(GamePadState);
				InputManager.oldGamepads[i] = default(GamePadState);
			}
		}

		/// <summary>
		/// A negative gamepad index, used when an input has no pad, reads as a default disconnected
		/// state instead of being passed to GamePad.
		/// </summary>
		private static GamePadState GamePadGetState(int pad_index)
		{
			if (pad_index < 0)
			{
				return default(GamePadState);
			}
			return GamePad.GetState((PlayerIndex)pad_index);
		}

		/// <summary>
		/// Builds this frame's pad state for every player slot and then runs that slot's trigger
		/// and multi-purpose handlers. When refresh_old_gamepads is true the current states move to
		/// the previous slot first. When it is false the pads are read again without shifting, so
		/// this frame's press and release tests stay intact.
		/// </summary>
		private static bool Update_Gamepad(bool refresh_old_gamepads)
		{
			if (refresh_old_gamepads)
			{
				// The two arrays are swapped instead of reallocated. The old-old entries left in
				// gamepads are overwritten by the loop below.
				GamePadState[] recycled_states = InputManager.oldGamepads;
				InputManager.oldGamepads = InputManager.gamepads;
				InputManager.gamepads = recycled_states ?? new GamePadState[MultiplayerSettings.maxPlayers];
			}
			// Vibration time counts down once per update. It is applied again at full force each
			// frame until it reaches zero, and the motors are stopped on that frame.
			for (int i = 0; i < InputManager.player_to_input_index.Length; i++)
			{
				int input_index = InputManager.player_to_input_index[i];
				if (input_index < InputManager.gampad_vibration_duration.Length && input_index >= 0 && InputManager.gampad_vibration_duration[input_index] > 0)
				{
					InputManager.gampad_vibration_duration[input_index]--;
					if (InputManager.gampad_vibration_duration[input_index] == 0)
					{
						GamePad.SetVibration(input_index, 0f, 0f);
					}
					else
					{
						GamePad.SetVibration(input_index, InputManager.gampad_vibration_force[input_index], InputManager.gampad_vibration_force[input_index]);
					}
				}
			}
			bool handled = false;
			for (int j = 0; j < MultiplayerSettings.maxPlayers; j++)
			{
				InputMode inputMode = InputManager.player_to_input_mode[j];
				switch (inputMode)
				{
				// Slots without a pad mode get a blank state, so button queries on them return
				// false.
				case InputMode.None:
				case InputMode.Keyboard:
				case InputMode.Mouse:
					InputManager.gamepads[j] = default(GamePadState);
					break;
				// The hybrid slot reads both the real pad and the on-screen virtual pad and uses
				// one of them. When the virtual pad is switched off, the real pad is always used.
				case InputMode.VirtualGamepad_Hybrid:
				{
					int gamepad_index = InputManager.input_to_gamepad_index[j];
					GamePadState realState = InputManager.GamePadGetState(gamepad_index);
					VirtualGamepad_Hybrid.Update();
					GamePadState virtualState;
					if (InputManager.hybridgamepad_deactivated)
					{
						virtualState = default(GamePadState);
					}
					else
					{
						virtualState = VirtualGamepad_Hybrid.GetState(InputManager._game_space_touches);
					}
					// The favourite source switches automatically only when someone is subscribed
					// to FavoriteInputModeChanged. Pressing the virtual pad, or having Gamepad as
					// favourite with no real pad connected, picks the virtual pad; pressing a real
					// button picks Gamepad. The change is always applied to slot 0.
					if (InputManager.FavoriteInputModeChanged != null)
					{
						if ((InputManager.favoriteInput[j] == InputMode.Gamepad && !realState.IsConnected) || virtualState.Buttons.Buttons != 0)
						{
							InputManager.onFavoriteInputModeChanged(0, InputMode.VirtualGamepad_Hybrid);
						}
						else if (realState.Buttons.Buttons != 0)
						{
							InputManager.onFavoriteInputModeChanged(0, InputMode.Gamepad);
						}
					}
					if (InputManager.hybridgamepad_deactivated)
					{
						InputManager.gamepads[j] = realState;
					}
					else if (InputManager.favoriteInput[j] == InputMode.Gamepad)
					{
						InputManager.gamepads[j] = realState;
						InputManager.is_virtual_gamepad = false;
					}
					else
					{
						InputManager.gamepads[j] = virtualState;
						InputManager.is_virtual_gamepad = true;
					}
					break;
				}
				case InputMode.Gamepad:
				case InputMode.MouseKeyboardGamepad:
				{
					int gamepad_index = InputManager.input_to_gamepad_index[j];
					// The previous connection state comes from the array that held last frame's
					// values: oldGamepads after a swap, or gamepads when no swap happened.
					bool isConnected = refresh_old_gamepads ? InputManager.oldGamepads[j].IsConnected : InputManager.gamepads[j].IsConnected;
					GamePadState gamePadState = InputManager.GamePadGetState(gamepad_index);
					InputManager.gamepads[j] = InputManager.DeadZoneFix(gamePadState);
					if (gamePadState.IsConnected)
					{
						// On the frame a pad becomes connected, its capabilities and colours are
						// refreshed and GamepadConnected is raised with the gamepad index, not the
						// player slot.
						if (!isConnected)
						{
							MyDebug.WriteLine(string.Format("GP:{0} CONNECTED", j), MyDebug.LogFlags.General);
							InputManager.refreshGamePadCapabilities(gamepad_index);
							Action<int> gamepadConnected = InputManager.GamepadConnected;
							if (gamepadConnected != null)
							{
								gamepadConnected(gamepad_index);
							}
						}
					}
					else if (isConnected)
					{
						MyDebug.WriteLine(string.Format("GP:{0} disconnected", j), MyDebug.LogFlags.General);
					}
					break;
				}
				default:
					// Any other InputMode value stops the update with NotSupportedException.
					throw new NotSupportedException();
				}
				// The player slot is passed as the input index. A handler returning true ends the
				// whole gamepad pass for the frame.
				if (InputManager.update_gamepad_operations(j, ref handled))
				{
					return true;
				}
			}
			return handled;
		}

		private static void RestoreDirectTouchInteractionPause()
		{
			InputManager.direct_mouse_touch_interaction = true;
			InputManager.direct_mouse_touch_interaction_suspended = false;
		}

		private static void SuspendDirectTouchInteractionPause()
		{
			if (InputManager.direct_mouse_touch_interaction)
			{
				InputManager.direct_mouse_touch_interaction = false;
				InputManager.direct_mouse_touch_interaction_suspended = true;
			}
		}

		/// <summary>
		/// Runs the pad handlers for one input in three passes: held-button repeats, new presses,
		/// then multi-purpose keys. A trigger's buttons must overlap the relevant buttons, and all
		/// of its modbuttons must be held.
		/// </summary>
		private static bool update_gamepad_operations(int input_index, ref bool break_operation)
		{
			Buttons previous_buttons = InputManager.curr_buttons[input_index];
			Buttons current_buttons = InputManager.gamepads[input_index].GetVirtualButtons();
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[input_index];
			InputManager.curr_buttons[input_index] = current_buttons;
			// The first pass only runs when a monitored button is held. Each repeating trigger
			// keyed to such a button fires at the repeat timing of its first command.
			Buttons pressedMonitored = current_buttons & InputManager.monitored_buttons[input_index];
			if (pressedMonitored != 0)
			{
				foreach (TriggerOperation triggerOperation in handlers_by_type[3])
				{
					if (triggerOperation.allow_repeat && (triggerOperation.buttons & pressedMonitored) != 0 && (triggerOperation.modbuttons & current_buttons) == triggerOperation.modbuttons)
					{
						Command command = triggerOperation.commands.FirstOrDefault<Command>();
						int player_index = Array.IndexOf<int>(InputManager.player_to_input_index, input_index);
						if (command != default(Command) && InputManager.repeat(player_index, command) && triggerOperation.Triggered())
						{
							break_operation = true;
							// Without multiplayer_break, a trigger that fires only ends this pass:
							// break_operation is set and the later passes still run. With it, the
							// flag is reset and the whole gamepad update stops.
							if (!InputManager.multiplayer_break)
							{
								break;
							}
							InputManager.multiplayer_break = false;
							return true;
						}
					}
				}
			}
			// XOR of the current and previous buttons gives the ones that changed. A trigger fires
			// only if one of its buttons changed and is down now. Example: previous A, current
			// A|B: B changed and is down, so a B trigger fires; releasing B changes it too, but it
			// is not down, so nothing fires.
			Buttons changed_buttons = current_buttons ^ previous_buttons;
			if (changed_buttons != 0)
			{
				Buttons changedMonitored = changed_buttons & InputManager.monitored_buttons[input_index];
				if (changedMonitored != 0)
				{
					foreach (TriggerOperation triggerOperation2 in handlers_by_type[3])
					{
						if ((triggerOperation2.buttons & changedMonitored) != 0 && (triggerOperation2.buttons & current_buttons) != 0 && (triggerOperation2.modbuttons & current_buttons) == triggerOperation2.modbuttons && triggerOperation2.Triggered())
						{
							break_operation = true;
							if (!InputManager.multiplayer_break)
							{
								break;
							}
							InputManager.multiplayer_break = false;
							return true;
						}
					}
				}
			}
			// Multi-purpose keys get a press call while their button and modifiers are held, and a
			// release call once the button is up with the modifiers still held. A press that
			// returns true puts the owning player to sleep for ten frames.
			foreach (MultiPurposeKeyOperation multiPurposeKeyOperation in handlers_by_type[8])
			{
				if ((multiPurposeKeyOperation.buttons & current_buttons) != 0 && (multiPurposeKeyOperation.modbuttons & current_buttons) == multiPurposeKeyOperation.modbuttons)
				{
					if (multiPurposeKeyOperation.process_press())
					{
						int player_index = -1;
						for (int j = 0; j < InputManager.player_to_input_index.Length; j++)
						{
							if (InputManager.player_to_input_index[j] == input_index)
							{
								player_index = j;
								break;
							}
						}
						InputManager.sleep(player_index, 10);
						return true;
					}
				}
				else if ((multiPurposeKeyOperation.buttons & current_buttons) == 0 && (multiPurposeKeyOperation.modbuttons & current_buttons) == multiPurposeKeyOperation.modbuttons && multiPurposeKeyOperation.process_release())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns disconnected states, and sticks pushed past the sensitivity threshold,
		/// unchanged. Below the threshold one axis is zeroed: X if it is under the threshold,
		/// otherwise Y. Example: (0.3, 0.4) has length 0.5 and |X| 0.3 is under 0.6666, so it
		/// becomes (0, 0.4).
		/// </summary>
		private static GamePadState DeadZoneFix(GamePadState gamePadState)
		{
			if (!gamePadState.IsConnected)
			{
				return gamePadState;
			}
			if (gamePadState.ThumbSticks.Left.Length() > InputManager.GamePadStickSensibility)
			{
				return gamePadState;
			}
			Vector2 left = gamePadState.ThumbSticks.Left;
			if (global::System.Math.Abs(left.X) < InputManager.GamePadStickSensibility)
			{
				left.X = 0f;
			}
			else if (global::System.Math.Abs(left.Y) < InputManager.GamePadStickSensibility)
			{
				left.Y = 0f;
			}
			// Rebuilt with no dead zone applied, so the adjusted left stick is kept as given rather
			// than reprocessed. The right stick, triggers, buttons and d-pad pass through.
			return new GamePadState(new GamePadThumbSticks(left, gamePadState.ThumbSticks.Right), gamePadState.Triggers, gamePadState.Buttons, gamePadState.DPad);
		}

		/// <summary>
		/// Maps a notification kind to a duration and force. Disabled does nothing, and any value
		/// not listed uses 750 with 0.5.
		/// </summary>
		public static void rumbleOrNotify(int player_index, InputManager.NotificationType type)
		{
			int duration_millisec;
			float force;
			switch (type)
			{
			case InputManager.NotificationType.Disabled:
				return;
			case InputManager.NotificationType.DamageToPlayer:
				duration_millisec = 300;
				force = 0.75f;
				break;
			case InputManager.NotificationType.DamageToEnemy:
				duration_millisec = 400;
				force = 0.75f;
				break;
			case InputManager.NotificationType.MultiplayerRequest:
				duration_millisec = 300;
				force = 0.75f;
				break;
			case InputManager.NotificationType.CursorMove:
				duration_millisec = 120;
				force = 0f;
				break;
			case InputManager.NotificationType.ActionPlayerWithWeapon:
				duration_millisec = 200;
				force = 0.6f;
				break;
			case InputManager.NotificationType.TEST:
				duration_millisec = 300;
				force = 0.75f;
				break;
			case InputManager.NotificationType.Rumble10:
				duration_millisec = 200;
				force = 0.2f;
				break;
			case InputManager.NotificationType.Rumble20:
				duration_millisec = 350;
				force = 0.4f;
				break;
			case InputManager.NotificationType.Rumble30:
				duration_millisec = 450;
				force = 0.65f;
				break;
			case InputManager.NotificationType.Rumble40:
				duration_millisec = 600;
				force = 0.9f;
				break;
			case InputManager.NotificationType.Rumble_NUAI01:
				duration_millisec = 650;
				force = 0.8f;
				break;
			case InputManager.NotificationType.Rumble_NUAI02:
				duration_millisec = 6000;
				force = 1f;
				break;
			case InputManager.NotificationType.STOP:
				duration_millisec = 0;
				force = 0f;
				break;
			default:
				duration_millisec = 750;
				force = 0.5f;
				break;
			}
			// Any positive force is sent on to rumble. A zero force with zero duration (STOP)
			// sends an explicit stop. A zero force with a non-zero duration, such as CursorMove,
			// sends nothing.
			if (force > 0f)
			{
				InputManager.rumble(player_index, duration_millisec, force);
				return;
			}
			if (duration_millisec == 0)
			{
				InputManager.rumble(player_index, 0, 0f);
			}
		}

		public static void rumble(int player_index, int duration_millisec, float force)
		{
			if (InputManager.vibrationDisabled)
			{
				return;
			}
		}

		/// <summary>
		/// True on the frame the button goes from up to down. A real pad press also switches that
		/// index's favourite source to Gamepad.
		/// </summary>
		public static bool buttonClick(int gamepad_index, Buttons key)
		{
			if (InputManager.gamepads[gamepad_index].IsButtonDown(key) && !InputManager.oldGamepads[gamepad_index].IsButtonDown(key))
			{
				if (!InputManager.is_virtual_gamepad)
				{
					InputManager.onFavoriteInputModeChanged(gamepad_index, InputMode.Gamepad);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// True on the frame the button goes from down to up, with the same favourite-source side
		/// effect as buttonClick.
		/// </summary>
		public static bool buttonRelease(int gamepad_index, Buttons key)
		{
			if (!InputManager.gamepads[gamepad_index].IsButtonDown(key) && InputManager.oldGamepads[gamepad_index].IsButtonDown(key))
			{
				if (!InputManager.is_virtual_gamepad)
				{
					InputManager.onFavoriteInputModeChanged(gamepad_index, InputMode.Gamepad);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Records the last-used source for this index. Nothing happens when it is unchanged, so
		/// subscribers see only real changes. Physical gamepad and keyboard add locks that hide the
		/// virtual pad. The virtual pad removes both locks, and the controls come back once no lock
		/// is left.
		/// </summary>
		public static void onFavoriteInputModeChanged(int gamepad_index, InputMode newInputMode)
		{
			if (InputManager.favoriteInput[gamepad_index] == newInputMode)
			{
				return;
			}
			InputManager.favoriteInput[gamepad_index] = newInputMode;
			if (newInputMode == InputMode.Gamepad)
			{
				InputManager.add_virtualgamepad_lock(InputManager.GAMEPAD_LOCK);
				InputManager.is_virtual_gamepad = false;
			}
			else if (newInputMode == InputMode.Keyboard)
			{
				InputManager.add_virtualgamepad_lock(InputManager.KEYBOARD_LOCK);
				InputManager.is_virtual_gamepad = false;
			}
			else if (newInputMode == InputMode.VirtualGamepad_Hybrid)
			{
				InputManager.remove_virtualgamepad_lock(InputManager.GAMEPAD_LOCK);
				InputManager.remove_virtualgamepad_lock(InputManager.KEYBOARD_LOCK);
				InputManager.is_virtual_gamepad = true;
			}
			Action<int, InputMode> favoriteInputModeChanged = InputManager.FavoriteInputModeChanged;
			if (favoriteInputModeChanged == null)
			{
				return;
			}
			favoriteInputModeChanged(gamepad_index, newInputMode);
		}

		/// <summary>
		/// True when none of the mapped buttons is down. A command mapped to null also counts as
		/// up. A command missing from the mapping throws from the Dictionary lookup.
		/// </summary>
		public static bool buttonUp(int player_index, Command command)
		{
			CommandList commandList = InputManager.input_mapping[command];
			if (commandList == null)
			{
				return true;
			}
			int input_index = InputManager.player_to_input_index[player_index];
			foreach (Buttons buttons in commandList.buttons)
			{
				if (InputManager.gamepads[input_index].IsButtonDown(buttons))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True while the button was down both last frame and this frame, so the first frame of a
		/// press is not a hold.
		/// </summary>
		public static bool buttonHold(int gamepad_index, Buttons key)
		{
			if (InputManager.gamepads[gamepad_index].IsButtonDown(key) && InputManager.oldGamepads[gamepad_index].IsButtonDown(key))
			{
				if (!InputManager.is_virtual_gamepad)
				{
					InputManager.onFavoriteInputModeChanged(gamepad_index, InputMode.Gamepad);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Level test on the current state only, with the same favourite-source side effect as
		/// buttonClick.
		/// </summary>
		public static bool buttonPress(int gamepad_index, Buttons key)
		{
			if (InputManager.gamepads[gamepad_index].IsButtonDown(key))
			{
				if (!InputManager.is_virtual_gamepad)
				{
					InputManager.onFavoriteInputModeChanged(gamepad_index, InputMode.Gamepad);
				}
				return true;
			}
			return false;
		}

		public static void refreshGamePadCapabilities(int pad_id)
		{
			// The previous colour and mode are read but not used to set color_changed, so the
			// colour-changed event below does not fire from this path.
			Color color = InputManager.player_colors[pad_id];
			// The layout comes from the vibration motors: both motors give Complete, only the
			// right gives RightJoycon, and no right motor gives LeftJoycon.
			InputManager.player_colors[pad_id] = InputManager.gamepad_original_colors[pad_id];
			bool color_changed = false;
			GamePadCapabilities capabilities = GamePad.GetCapabilities((PlayerIndex)pad_id);
			InputManager.NSwitchGamepadMode nswitchGamepadMode = InputManager.gamepad_gamepadMode[pad_id];
			InputManager.gamepad_gamepadMode[pad_id] = (capabilities.HasRightVibrationMotor ? (capabilities.HasLeftVibrationMotor ? InputManager.NSwitchGamepadMode.Complete : InputManager.NSwitchGamepadMode.RightJoycon) : InputManager.NSwitchGamepadMode.LeftJoycon);
			InputManager.gamepad_gamepadCapabilities[pad_id] = capabilities;
			// Colour arrays are created on first use with two zeroed entries. A zeroed entry fails
			// isValidColor and is replaced by the default grey (130, 130, 130).
			if (InputManager.gamepad_controller_systemcolors[pad_id] == null)
			{
				InputManager.gamepad_controller_systemcolors[pad_id] = new Color[2];
				InputManager.gamepad_controller_colors[pad_id] = new Color[2];
			}
			for (int i = 0; i < 2; i++)
			{
				if (!InputManager.isValidColor(InputManager.gamepad_controller_systemcolors[pad_id][i]))
				{
					InputManager.gamepad_controller_colors[pad_id][i] = new Color(130, 130, 130, 255);
				}
				else
				{
					InputManager.gamepad_controller_colors[pad_id][i] = InputManager.gamepad_controller_systemcolors[pad_id][i];
				}
			}
			if (color_changed)
			{
				Action<int> gamePadColorChanged = InputManager.GamePadColorChanged;
				if (gamePadColorChanged == null)
				{
					return;
				}
				gamePadColorChanged(pad_id);
			}
		}

		public static event Action<int> GamePadColorChanged;

		public static event Action<int> GamepadConnected;

		/// <summary>
		/// Rejects greys (all three channels equal) and very dark colours. Example: (15, 136, 201)
		/// passes with sum 352, while (40, 30, 20) fails with sum 90, which is not above 96.
		/// </summary>
		private static bool isValidColor(Color color)
		{
			return (color.R != color.G || color.G != color.B) && (int)color.R + (int)color.G + (int)color.B > 96;
		}

		/// <summary>
		/// Routes text input for the player's input index to the new manager. Pending characters
		/// are thrown away, so text typed earlier is not delivered to it.
		/// </summary>
		public static void enable_text_mode(int player_index, object new_manager)
		{
			InputManager.keyboard_input_managers[InputManager.player_to_input_index[player_index]] = new_manager;
			InputManager.consumeChars();
		}

		/// <summary>
		/// Clears the slot only if the caller still owns it, so a manager that already replaced it
		/// keeps its place.
		/// </summary>
		public static void disable_text_mode(int player_index, object manager_to_unsubscribe)
		{
			if (InputManager.keyboard_input_managers[InputManager.player_to_input_index[player_index]] == manager_to_unsubscribe)
			{
				InputManager.keyboard_input_managers[InputManager.player_to_input_index[player_index]] = null;
			}
		}

		public static bool is_text_mode_enabled(int player_index)
		{
			return InputManager.keyboard_input_managers[InputManager.player_to_input_index[player_index]] != null;
		}

		private static void Initialize_Keyboard()
		{
		}

		/// <summary>
		/// Returns the pending characters and clears them, so each string is handed out once. It
		/// returns null when nothing is pending.
		/// </summary>
		public static string consumeChars()
		{
			string result = InputManager.chars;
			InputManager.chars = null;
			return result;
		}

		private static bool Update_Keyboard()
		{
			return false;
		}

		/// <summary>
		/// Returns the next queued string from the virtual keyboard, or null when the queue is
		/// empty.
		/// </summary>
		internal static string GetKeyboardBuffer(IVirtualKeyboard virtualKeyboard)
		{
			if (virtualKeyboard.buffer.Count == 0)
			{
				return null;
			}
			return virtualKeyboard.buffer.Dequeue();
		}

		/// <summary>
		/// Moves the current keyboard state to the previous slot before reading, so press edges
		/// compare two consecutive reads.
		/// </summary>
		private static void KeyboardUpdateState()
		{
			InputManager.oldKeyboard = InputManager.keyboard;
			InputManager.keyboard = Keyboard.GetState();
		}

		/// <summary>
		/// Runs keyboard handlers for input 0 only, in the order hotkeys, repeating triggers, then
		/// new-press triggers. The first handler that returns true ends the pass.
		/// </summary>
		private static bool update_keyboard_operations()
		{
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			foreach (Keys keys in InputManager.monitored_hotkeys)
			{
				if (InputManager.keyPress(keys))
				{
					foreach (HotkeyOperation hotkeyOperation in handlers_by_type[4])
					{
						// A hotkey matches when its second modifier is None or held, and its main
						// key went down this frame.
						if (hotkeyOperation.modifier1 == keys && (hotkeyOperation.modifier2 == Keys.None || !InputManager.keyboard.IsKeyUp(hotkeyOperation.modifier2)) && InputManager.keyboard.IsKeyDown(hotkeyOperation.key) && InputManager.oldKeyboard.IsKeyUp(hotkeyOperation.key) && hotkeyOperation.Execute())
						{
							return true;
						}
					}
				}
			}
			if (InputManager.monitored_keys != null)
			{
				foreach (Keys keys2 in InputManager.monitored_keys)
				{
					if (InputManager.keyboard.IsKeyDown(keys2))
					{
						foreach (InputOperation inputOperation in handlers_by_type[3])
						{
							TriggerOperation triggerOperation = (TriggerOperation)inputOperation;
							if (triggerOperation.allow_repeat && triggerOperation.keys.Contains(keys2))
							{
								// Keyboard triggers need any one of their modkeys held, unlike pad
								// triggers, which need all of their modbuttons.
								if (triggerOperation.modkeys != null && !triggerOperation.modkeys.Any((Keys k) => InputManager.keyboard.IsKeyDown(k)))
								{
									continue;
								}
								Command command = triggerOperation.commands.FirstOrDefault<Command>();
								if (command != default(Command) && InputManager.repeat(0, command) && triggerOperation.Triggered())
								{
									if (InputManager.multiplayer_break)
									{
										InputManager.multiplayer_break = false;
										return true;
									}
									return true;
								}
							}
						}
						// The second loop only runs on the frame the key goes down, so a held key
						// reaches non-repeating triggers once.
						if (InputManager.oldKeyboard.IsKeyUp(keys2))
						{
							foreach (InputOperation inputOperation2 in handlers_by_type[3])
							{
								TriggerOperation triggerOperation2 = (TriggerOperation)inputOperation2;
								if (triggerOperation2.keys.Contains(keys2))
								{
									if (triggerOperation2.modkeys != null && !triggerOperation2.modkeys.Any((Keys k) => InputManager.keyboard.IsKeyDown(k)))
									{
										continue;
									}
									if (triggerOperation2.Triggered())
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		private static bool keyboardTrigger(int controller_index, CommandList controls)
		{
			return false;
		}

		private static bool keyboardRelease(int controller_index, CommandList controls)
		{
			return false;
		}

		public static bool keyboardTrigger(int controller_index, Keys key)
		{
			if (InputManager._sleeping[controller_index] > 0)
			{
				return false;
			}
			return false;
		}

		private static bool keyboardPress(int controller_index, CommandList controls)
		{
			return false;
		}

		public static bool keyClick(Keys key)
		{
			return false;
		}

		public static bool keyRelease(Keys key)
		{
			return false;
		}

		public static bool keyHold(Keys key)
		{
			return false;
		}

		public static bool keyPress(Keys key)
		{
			return false;
		}

		/// <summary>
		/// Both states start from the same read, so no click edge appears on the first frame. A
		/// mouse counts as connected only if its first X position is not 0.
		/// </summary>
		public static void Initialize_Mouse()
		{
			InputManager.oldMouse = (InputManager.mouse = Microsoft.Xna.Framework.Input.Mouse.GetState());
			if (InputManager.mouse.Position.X != 0)
			{
				InputManager.mouse_connected = true;
			}
		}

		private static void MouseSetState()
		{
			InputManager.oldMouse = InputManager.mouse;
			InputManager.mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
		}

		/// <summary>
		/// Reads the mouse and, unless player 0 sleeps, maps the cursor into game space with
		/// window_to_game_transform. The left button is handled before the right, and hover runs
		/// only if no button handler took the input.
		/// </summary>
		public static bool Update_Mouse()
		{
			InputManager.MouseSetState();
			if (InputManager.sleeping(0))
			{
				return false;
			}
			InputManager.mouse_game_position = Vector2.Transform(new Vector2((float)InputManager.mouse.X, (float)InputManager.mouse.Y), InputManager.window_to_game_transform);
			bool handled = false;
			if (InputManager.mouse.LeftButton == ButtonState.Pressed)
			{
				if (InputManager.handle_mouse_click(0, InputManager.oldMouse.LeftButton == ButtonState.Released))
				{
					handled = true;
				}
			}
			else if (InputManager.oldMouse.LeftButton == ButtonState.Pressed && InputManager.handle_mouse_released(0))
			{
				handled = true;
			}
			// The right-button press branch is skipped once the left button was handled, but the
			// right-button release check still runs in that case.
			if (!handled && InputManager.mouse.RightButton == ButtonState.Pressed)
			{
				if (InputManager.handle_mouse_click(1, InputManager.oldMouse.RightButton == ButtonState.Released))
				{
					handled = true;
				}
			}
			else if (InputManager.oldMouse.RightButton == ButtonState.Pressed && InputManager.handle_mouse_released(1))
			{
				handled = true;
			}
			if (!handled)
			{
				InputManager.handle_mouse_hover();
			}
			return handled;
		}

		/// <summary>
		/// Starts any hover operation that is not running at the cursor's game position, then
		/// updates each. The first update that returns true stops the loop.
		/// </summary>
		private static void handle_mouse_hover()
		{
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			List<InputOperation> hover_handlers = handlers_by_type[6];
			if (hover_handlers.Count > 0)
			{
				foreach (HoverOperation hoverOperation in from x in (from x in hover_handlers
				select x as HoverOperation)
				where x != null
				select x)
				{
					if (!hoverOperation.Running)
					{
						hoverOperation.Start(InputManager.mouse_game_position);
					}
					if (hoverOperation.Update(InputManager.mouse_game_position))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Stops every running drag that accepts the mouse and this button. The result is true if
		/// any Stop call returned true.
		/// </summary>
		private static bool handle_mouse_released(int mouseButton)
		{
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			List<InputOperation> drag_handlers = handlers_by_type[1];
			if (drag_handlers.Count > 0)
			{
				bool handled = false;
				foreach (DragOperation dragOperation in drag_handlers.Select((InputOperation x) => x as DragOperation).Where((DragOperation x) => x.MouseValid && x.MouseButtonValid == mouseButton))
				{
					if (dragOperation.Running && dragOperation.Stop())
					{
						handled = true;
					}
				}
				return handled;
			}
			return false;
		}

		/// <summary>
		/// On a new press it tries double-click handlers first, then click handlers, and the first
		/// that reports a click stops the search. Drags start and update on every frame the button
		/// is held. A successful click marks touch id 0 as handled, which is the id Update_Touch
		/// gives to mouse-driven touches.
		/// </summary>
		private static bool handle_mouse_click(int mouseButton, bool new_press)
		{
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			if (new_press)
			{
				if (!InputManager.testing_touch)
				{
					InputManager.onFavoriteInputModeChanged(0, InputMode.Keyboard);
				}
				List<InputOperation> double_click_handlers = handlers_by_type[2];
				if (double_click_handlers.Count > 0)
				{
					foreach (DoubleClickOperation doubleClickOperation in from x in (from x in double_click_handlers
					select x as DoubleClickOperation)
					where x != null && x.MouseValid && x.MouseButtonValid == mouseButton
					select x)
					{
						if (doubleClickOperation.Clicked(InputManager.mouse_game_position))
						{
							return true;
						}
					}
				}
				List<InputOperation> click_handlers = handlers_by_type[5];
				if (click_handlers.Count > 0)
				{
					foreach (ClickOperation clickOperation in from x in (from x in click_handlers
					select x as ClickOperation)
					where x != null && x.MouseValid && x.MouseButtonValid == mouseButton
					select x)
					{
						if (clickOperation.Clicked(InputManager.mouse_game_position))
						{
							InputManager.mark_touch_as_processed(0);
							return true;
						}
					}
				}
			}
			List<InputOperation> drag_handlers = handlers_by_type[1];
			if (drag_handlers.Count > 0)
			{
				foreach (DragOperation dragOperation in from x in (from x in drag_handlers
				select x as DragOperation)
				where x != null && x.MouseValid && x.MouseButtonValid == mouseButton
				select x)
				{
					if (!dragOperation.Running)
					{
						dragOperation.Start(InputManager.mouse_game_position);
					}
					if (dragOperation.Update(InputManager.mouse_game_position))
					{
						return true;
					}
				}
			}
			return false;
		}

		public static int mouse_wheel
		{
			get
			{
				// 120 units per wheel notch, with integer division truncating partial notches.
				// Example: a change of 240 gives 2, and 60 gives 0.
				return (InputManager.mouse.ScrollWheelValue - InputManager.oldMouse.ScrollWheelValue) / 120;
			}
		}

		/// <summary>
		/// Like the other mouse queries, it returns false while player 0 sleeps. Press is a level
		/// test; trigger and release compare with the previous frame.
		/// </summary>
		public static bool mouse_press_right()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.RightButton == ButtonState.Pressed;
		}

		public static bool mouse_hold_right()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.RightButton == ButtonState.Pressed && InputManager.oldMouse.RightButton == ButtonState.Pressed;
		}

		public static bool mouse_release_right()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.RightButton != ButtonState.Pressed && InputManager.oldMouse.RightButton == ButtonState.Pressed;
		}

		public static bool mouse_press_left()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.LeftButton == ButtonState.Pressed;
		}

		public static bool mouse_trigger_left()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.LeftButton == ButtonState.Pressed && InputManager.oldMouse.LeftButton == ButtonState.Released;
		}

		public static bool mouse_hold_left()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.LeftButton == ButtonState.Pressed && InputManager.oldMouse.LeftButton == ButtonState.Pressed;
		}

		public static bool mouse_release_left()
		{
			return !InputManager.sleeping(0) && InputManager.mouse.LeftButton != ButtonState.Pressed && InputManager.oldMouse.LeftButton == ButtonState.Pressed;
		}

		/// <summary>
		/// Yields the touches kept from the last Update_Touch, skipping ids marked as handled. It
		/// checks sleep before each item, so it stops as soon as player 0 falls asleep.
		/// </summary>
		public static IEnumerable<TouchLocation> game_space_touches
		{
			get
			{
				if (InputManager._game_space_touches.Count == 0)
				{
					yield break;
				}
				List<TouchLocation>.Enumerator enumerator = InputManager._game_space_touches.GetEnumerator();
				while (!InputManager.sleeping(0) && enumerator.MoveNext())
				{
					if (InputManager.ignored_touches.Contains(enumerator.Current.Id))
					{
						continue;
					}
					yield return enumerator.Current;
				}
			}
		}

		public static bool Update_Touch()
		{
			// Back-button edges always come from gamepad one, whatever the player mapping is.
			InputManager.oldBackButtonPressed = InputManager.BackButtonPressed;
			InputManager.BackButtonPressed = GamePad.GetState(PlayerIndex.One).IsButtonDown(Buttons.Back);
			InputManager.old_screen_space_touches = InputManager.screen_space_touches;
			InputManager.screen_space_touches = TouchPanel.GetState();
			// The desktop touch panel reports nothing (DesktopGL raises no touch events), so a held
			// or just released left button stands in as touch id 0, the id a mouse click marks.
			if (InputManager.screen_space_touches.Count == 0 && (InputManager.mouse.LeftButton == ButtonState.Pressed || InputManager.oldMouse.LeftButton == ButtonState.Pressed))
			{
				TouchLocationState state = InputManager.oldMouse.LeftButton == ButtonState.Released ? TouchLocationState.Pressed : (InputManager.mouse.LeftButton == ButtonState.Pressed ? TouchLocationState.Moved : TouchLocationState.Released);
				InputManager.screen_space_touches = new TouchCollection(new TouchLocation[] { new TouchLocation(0, state, new Vector2((float)InputManager.mouse.X, (float)InputManager.mouse.Y)) });
			}
			InputManager.update_gestures();
			// The game-space lists are swapped and the new one cleared, so last frame's touches
			// are available to GetGameSpaceTouches as the previous positions.
			List<TouchLocation> list = InputManager.old_game_space_touches;
			InputManager.old_game_space_touches = InputManager._game_space_touches;
			InputManager._game_space_touches = list;
			InputManager._game_space_touches.Clear();
			// While asleep or overridden, the touch list stays empty, so has_touches and
			// game_space_touches report nothing.
			if (InputManager._sleeping[0] > 0 || InputManager.override_touch_system)
			{
				return false;
			}
			bool handled = false;
			// Pressed and moved touches go to the press handlers, released ones to the release
			// handlers. On the first handled touch the list is emptied and the method returns;
			// unhandled touches are kept for the public queries.
			foreach (TouchLocation touchLocation in InputManager.GetGameSpaceTouches())
			{
				if (touchLocation.State == TouchLocationState.Pressed || touchLocation.State == TouchLocationState.Moved)
				{
					if (InputManager.handle_touch_pressed(touchLocation))
					{
						handled = true;
					}
				}
				else if (touchLocation.State == TouchLocationState.Released && InputManager.handle_touch_released(touchLocation))
				{
					handled = true;
				}
				if (handled)
				{
					InputManager._game_space_touches.Clear();
					return true;
				}
				InputManager._game_space_touches.Add(touchLocation);
			}
			return false;
		}

		/// <summary>
		/// Drains every queued gesture, including ones with no handler. Positions go through the
		/// full window-to-game transform. Deltas are offsets, so they are only scaled by the
		/// transform's diagonal, not translated.
		/// </summary>
		private static void update_gestures()
		{
			while (TouchPanel.IsGestureAvailable)
			{
				GestureSample gestureSample = TouchPanel.ReadGesture();
				Action<GestureSample> action = null;
				if (InputManager.gesture_handlers.TryGetValue(gestureSample.GestureType, out action))
				{
					Vector2 position = Vector2.Transform(gestureSample.Position, InputManager.window_to_game_transform);
					Vector2 position2 = Vector2.Transform(gestureSample.Position2, InputManager.window_to_game_transform);
					Vector2 delta = new Vector2(gestureSample.Delta.X * InputManager.window_to_game_transform.M11, gestureSample.Delta.Y * InputManager.window_to_game_transform.M22);
					Vector2 delta2 = new Vector2(gestureSample.Delta2.X * InputManager.window_to_game_transform.M11, gestureSample.Delta2.Y * InputManager.window_to_game_transform.M22);
					gestureSample = new GestureSample(gestureSample.GestureType, gestureSample.Timestamp, position, position2, delta, delta2);
					if (action != null)
					{
						action(gestureSample);
					}
				}
			}
		}

		public static IEnumerable<TouchLocation> GetGameSpaceTouches()
		{
			// Frees at most one handled id per call, and only once no current touch with that id
			// is valid. The break also prevents changing the set while it is being enumerated,
			// which would throw.
			foreach (int id in InputManager.ignored_touches)
			{
				if (InputManager.screen_space_touches.All((TouchLocation x) => x.Id != id || x.State == TouchLocationState.Invalid))
				{
					InputManager.ignored_touches.Remove(id);
					break;
				}
			}
			// Each screen touch is converted to game space, and its previous state and position
			// are taken from the last matching touch kept in the previous frame's list.
			foreach (TouchLocation touchLocation in InputManager.screen_space_touches)
			{
				Vector2 position = Vector2.Transform(touchLocation.Position, InputManager.window_to_game_transform);
				TouchLocation previous_location = default(TouchLocation);
				for (int i = 0; i < InputManager.old_game_space_touches.Count; i++)
				{
					if (InputManager.old_game_space_touches[i].Id == touchLocation.Id && (InputManager.old_game_space_touches[i].State != TouchLocationState.Invalid || touchLocation.State == TouchLocationState.Invalid))
					{
						previous_location = InputManager.old_game_space_touches[i];
					}
				}
				yield return new TouchLocation(touchLocation.Id, touchLocation.State, position, previous_location.State, previous_location.Position);
			}
		}

		/// <summary>
		/// Marks a touch id as handled so game_space_touches skips it. In hybrid favourite mode,
		/// the first marking also runs the gamepad pass again without shifting the previous states.
		/// </summary>
		public static void mark_touch_as_processed(int id)
		{
			if (InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid)
			{
				if (!InputManager.ignored_touches.Contains(id))
				{
					InputManager.ignored_touches.Add(id);
					InputManager.Update_Gamepad(false);
					return;
				}
			}
			else
			{
				InputManager.ignored_touches.Add(id);
			}
		}

		/// <summary>
		/// Anyone can read the flag, but it can only be set from inside this assembly.
		/// change_player_input_method and the pause helpers set it.
		/// </summary>
		public static bool direct_mouse_touch_interaction
		{
			get
			{
				return InputManager._direct_mouse_touch;
			}
			internal set
			{
				InputManager._direct_mouse_touch = value;
			}
		}

		/// <summary>
		/// False while player 0 sleeps, even if touches are stored.
		/// </summary>
		public static bool has_touches
		{
			get
			{
				return !InputManager.sleeping(0) && InputManager._game_space_touches.Count > 0;
			}
		}

		/// <summary>
		/// Returns the single key held, or else the single pad button held, or null. Example: A
		/// alone returns Buttons.A, while A and B together return null.
		/// </summary>
		public static object DetectAnyPress(int player_index)
		{
			Keys[] pressedKeys = InputManager.keyboard.GetPressedKeys();
			if (pressedKeys.Length == 1)
			{
				return pressedKeys[0];
			}
			Buttons virtualButtons = InputManager.gamepads[player_index].GetVirtualButtons();
			Buttons[] pressed_buttons = (from int f in Enum.GetValues(typeof(Buttons))
			where f != 0 && (f & (int)virtualButtons) == f
			select f).Cast<Buttons>().ToArray<Buttons>();
			// The zero-valued Buttons member matches every mask, so it is excluded from the
			// array.
			if (pressed_buttons.Length == 1 && pressed_buttons[0] != 0)
			{
				return pressed_buttons[0];
			}
			return null;
		}

		/// <summary>
		/// Setting a new value moves the virtual controls' right edge and rebuilds their screen
		/// limits. Setting the same value does nothing.
		/// </summary>
		public static int Right_limit_for_virtual_controls
		{
			get
			{
				return InputManager.right_limit_for_virtual_controls;
			}
			set
			{
				if (InputManager.right_limit_for_virtual_controls == value)
				{
					return;
				}
				InputManager.right_limit_for_virtual_controls = value;
				InputManager.make_dpad_dests();
			}
		}

		/// <summary>
		/// These three setters call TouchModeChanged only when the value actually changes.
		/// </summary>
		public static InputMode touch_input_mode
		{
			get
			{
				return InputManager._touch_input_mode;
			}
			set
			{
				if (InputManager._touch_input_mode == value)
				{
					return;
				}
				InputManager._touch_input_mode = value;
				InputManager.TouchModeChanged();
			}
		}

		public static MovementVirtualControlMode touch_move_mode
		{
			get
			{
				return InputManager._touch_move_mode;
			}
			set
			{
				if (InputManager._touch_move_mode == value)
				{
					return;
				}
				InputManager._touch_move_mode = value;
				InputManager.TouchModeChanged();
			}
		}

		public static ButtonsVirtualControlMode touch_buttons_mode
		{
			get
			{
				return InputManager._touch_buttons_mode;
			}
			set
			{
				if (InputManager._touch_buttons_mode == value)
				{
					return;
				}
				InputManager._touch_buttons_mode = value;
				InputManager.TouchModeChanged();
			}
		}

		public static bool building_active
		{
			get
			{
				return InputManager._building_active;
			}
			set
			{
				InputManager._building_active = value;
			}
		}

		/// <summary>
		/// Outside touch testing, in TV mode, or with multi-player activation on more than one mode
		/// slot, the UI flags get their non-touch values. Otherwise player 0 takes the touch input
		/// mode: hybrid enables every touch UI flag, and any other mode keeps only zoom. The d-pad
		/// limits are then rebuilt.
		/// </summary>
		private static void TouchModeChanged()
		{
			if (!InputManager.testing_touch || (InputManager.multi_activate_in_android && InputManager.player_to_input_mode.Length > 1) || ApplicationSettings.TVMode)
			{
				InputManager.touch_friendly_ui = false;
				InputManager.hybrid_ui = false;
				InputManager.touch_interaction_ui = true;
				InputManager.touch_zoom_ui = false;
				return;
			}
			InputManager.player_to_input_mode[0] = InputManager._touch_input_mode;
			if (InputManager.player_to_input_mode[0] == InputMode.VirtualGamepad_Hybrid)
			{
				InputManager.touch_friendly_ui = true;
				InputManager.hybrid_ui = true;
				InputManager.touch_interaction_ui = true;
				InputManager.touch_zoom_ui = true;
			}
			else
			{
				InputManager.touch_friendly_ui = false;
				InputManager.hybrid_ui = false;
				InputManager.touch_interaction_ui = false;
				InputManager.touch_zoom_ui = true;
			}
			InputManager.make_dpad_dests();
		}

		public static Keys[] get_keyboard_keys()
		{
			return InputManager.keyboard.GetPressedKeys();
		}

		/// <summary>
		/// Returns the first released touch among the unhandled game-space touches, or false with a
		/// default location.
		/// </summary>
		public static bool touch_release_left(out TouchLocation releasedTouch)
		{
			foreach (TouchLocation touchLocation in InputManager.game_space_touches)
			{
				if (touchLocation.State == TouchLocationState.Released)
				{
					releasedTouch = touchLocation;
					return true;
				}
			}
			releasedTouch = default(TouchLocation);
			return false;
		}

		/// <summary>
		/// Blanks only gamepad slot 0 until the next gamepad pass overwrites it.
		/// </summary>
		public static void clearGamepad()
		{
			InputManager.gamepads[0] = default(GamePadState);
		}

		/// <summary>
		/// Any touch release makes the virtual pad the favourite source. It then stops running
		/// touch drags, and the result is true if any Stop call returned true.
		/// </summary>
		private static bool handle_touch_released(TouchLocation touch)
		{
			InputManager.onFavoriteInputModeChanged(0, InputMode.VirtualGamepad_Hybrid);
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			List<InputOperation> drag_handlers = handlers_by_type[1];
			if (drag_handlers.Count > 0)
			{
				bool handled = false;
				foreach (DragOperation dragOperation in drag_handlers.Select((InputOperation x) => x as DragOperation).Where((DragOperation x) => x.TouchValid && x.MouseButtonValid == 0))
				{
					if (dragOperation.Running && dragOperation.Stop())
					{
						handled = true;
					}
				}
				return handled;
			}
			return false;
		}

		/// <summary>
		/// A touch counts as new when its id was missing from last frame's screen touches; the
		/// default location returned then has state Invalid. New touches try double-click handlers,
		/// then click handlers. Drags start and update on every pressed or moved frame.
		/// </summary>
		private static bool handle_touch_pressed(TouchLocation touch)
		{
			TouchLocation touchLocation = InputManager.old_screen_space_touches.FirstOrDefault((TouchLocation x) => x.Id == touch.Id);
			bool new_press = touchLocation.State == TouchLocationState.Invalid;
			List<InputOperation>[] handlers_by_type = InputManager.handlers_by_input_and_type[0];
			if (new_press)
			{
				List<InputOperation> double_click_handlers = handlers_by_type[2];
				if (double_click_handlers.Count > 0)
				{
					foreach (DoubleClickOperation doubleClickOperation in from x in (from x in double_click_handlers
					select x as DoubleClickOperation)
					where x != null && x.TouchValid
					select x)
					{
						if (doubleClickOperation.Clicked(touch.Position))
						{
							return true;
						}
					}
				}
				List<InputOperation> click_handlers = handlers_by_type[5];
				if (click_handlers.Count > 0)
				{
					foreach (ClickOperation clickOperation in from x in (from x in click_handlers
					select x as ClickOperation)
					where x != null && x.TouchValid && x.MouseButtonValid == 0
					select x)
					{
						if (clickOperation.Clicked(touch.Position))
						{
							return true;
						}
					}
				}
			}
			List<InputOperation> drag_handlers = handlers_by_type[1];
			if (drag_handlers.Count > 0)
			{
				foreach (DragOperation dragOperation in from x in (from x in drag_handlers
				select x as DragOperation)
				where x != null && x.TouchValid && x.MouseButtonValid == 0
				select x)
				{
					if (!dragOperation.Running)
					{
						dragOperation.Start(touch.Position);
					}
					if (dragOperation.Update(touch.Position))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reads the raw screen touches, not the game-space ones. True while any touch is in the
		/// Pressed state, and false while player 0 sleeps.
		/// </summary>
		public static bool touch_press()
		{
			if (InputManager.sleeping(0))
			{
				return false;
			}
			if (InputManager.screen_space_touches.Count > 0)
			{
				using (TouchCollection.Enumerator enumerator = InputManager.screen_space_touches.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						if (enumerator.Current.State == TouchLocationState.Pressed)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public static bool touch_trigger()
		{
			if (InputManager.sleeping(0))
			{
				return false;
			}
			if (InputManager.screen_space_touches.Count > 0)
			{
				using (TouchCollection.Enumerator enumerator = InputManager.screen_space_touches.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						TouchLocation touchLocation = enumerator.Current;
						TouchLocation touchLocation2;
						// A trigger needs a known previous location whose state was not Pressed
						// while the current state is Pressed.
						if (touchLocation.TryGetPreviousLocation(out touchLocation2) && touchLocation.State == TouchLocationState.Pressed && touchLocation2.State != TouchLocationState.Pressed)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public static bool touch_hold()
		{
			if (InputManager.sleeping(0))
			{
				return false;
			}
			if (InputManager.screen_space_touches.Count > 0)
			{
				using (TouchCollection.Enumerator enumerator = InputManager.screen_space_touches.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						TouchLocation touchLocation = enumerator.Current;
						TouchLocation touchLocation2;
						// Holding needs both the current and previous locations to be valid.
						if (touchLocation.TryGetPreviousLocation(out touchLocation2) && touchLocation.State != TouchLocationState.Invalid && touchLocation2.State != TouchLocationState.Invalid)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True while the left mouse button or any valid raw touch is down.
		/// </summary>
		public static bool screen_press()
		{
			if (InputManager.sleeping(0))
			{
				return false;
			}
			if (InputManager.mouse.LeftButton == ButtonState.Pressed)
			{
				return true;
			}
			if (InputManager.screen_space_touches.Count > 0)
			{
				using (TouchCollection.Enumerator enumerator = InputManager.screen_space_touches.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						if (enumerator.Current.State != TouchLocationState.Invalid)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns window coordinates, not game space, unlike mouse_game_position. The mouse is
		/// checked first, then the first valid raw touch.
		/// </summary>
		public static bool screen_press_pos(out Vector2 position)
		{
			position = Vector2.Zero;
			if (InputManager.sleeping(0))
			{
				return false;
			}
			if (InputManager.mouse.LeftButton == ButtonState.Pressed)
			{
				position = new Vector2((float)InputManager.mouse.Position.X, (float)InputManager.mouse.Position.Y);
				return true;
			}
			if (InputManager.screen_space_touches.Count > 0)
			{
				using (TouchCollection.Enumerator enumerator = InputManager.screen_space_touches.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						TouchLocation touchLocation = enumerator.Current;
						if (touchLocation.State != TouchLocationState.Invalid)
						{
							position = new Vector2(touchLocation.Position.X, touchLocation.Position.Y);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Only hybrid mode sets limits: the area from 0 to the render width minus the right limit,
		/// and from the top safe-zone offset down to the render height minus the bottom safe-zone
		/// offset.
		/// </summary>
		public static void make_dpad_dests()
		{
			int height = GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px;
			InputMode inputMode = InputManager.player_to_input_mode[0];
			if (inputMode == InputMode.VirtualGamepad_Hybrid)
			{
				VirtualGamepad_Hybrid.SetNewScreenLimits(0, GraphicSettings.render_width - InputManager.right_limit_for_virtual_controls, GraphicSettings.safezone_offset_top_px, GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px);
			}
		}

		/// <summary>
		/// Adding the first lock hides the virtual controls. The set ignores repeated owners, so
		/// one removal undoes any number of adds by the same owner.
		/// </summary>
		public static void add_virtualgamepad_lock(object owner)
		{
			if (InputManager.virtualgamepad_locks.Count == 0)
			{
				InputManager.disableVirtualControls();
			}
			InputManager.virtualgamepad_locks.Add(owner);
		}

		/// <summary>
		/// Drops every lock and clears player 0's favourite without re-enabling the virtual
		/// controls.
		/// </summary>
		public static void clear_virtualgamepad_lock()
		{
			InputManager.virtualgamepad_locks.Clear();
			InputManager.favoriteInput[0] = InputMode.None;
		}

		/// <summary>
		/// Removing the last lock brings the virtual controls back.
		/// </summary>
		public static void remove_virtualgamepad_lock(object owner)
		{
			if (InputManager.virtualgamepad_locks.Count > 0)
			{
				InputManager.virtualgamepad_locks.Remove(owner);
				if (InputManager.virtualgamepad_locks.Count == 0)
				{
					InputManager.enableVirtualControls();
				}
			}
		}

		public static void DetachAllHandlersFromPlayer(int player_index, bool dispose)
		{
			// Owners are copied first because each detach removes its owner from the dictionary
			// being read.
			object[] owners = InputManager.registered_handlers.Keys.ToArray<object>();
			for (int i = 0; i < owners.Length; i++)
			{
				InputManager.DetachAllHandlersFrom(owners[i], player_index, dispose);
			}
		}

		/// <summary>
		/// Replaces the stored state with GamePadState.Default until the next gamepad pass
		/// overwrites it.
		/// </summary>
		public static void reset_analog_position(int input_index)
		{
			InputManager.gamepads[input_index] = GamePadState.Default;
		}

		public static Rectangle ButtonPauseDestCountourRect;

		private static Rectangle ButtonPauseDestPressedRect;

		public static Rectangle ButtonCrashDestCountourRect;

		private static Rectangle ButtonCrashDestPressedRect;

		/// <summary>
		/// Gates the touch UI paths: virtual control toggles, TouchModeChanged, the mouse favourite
		/// switch, and reset's resizing of the per-player arrays.
		/// </summary>
		public static bool testing_touch = true;

		public static bool vibrationDisabled = false;

		public static bool touch_friendly_ui = true;

		public static bool touch_zoom_ui = true;

		public static bool touch_interaction_ui = true;

		public static bool hybrid_ui = true;

		public static bool ForceVKeyboard = false;

		/// <summary>
		/// Maps player slot to input index. It is read by the handler slots, the edge queries and
		/// the bitmask, so call on_player_to_input_index_changed after changing it.
		/// </summary>
		public static int[] player_to_input_index = new int[1];

		/// <summary>
		/// Maps input slot to physical gamepad. -1 means no pad and reads as disconnected.
		/// </summary>
		public static int[] input_to_gamepad_index = new int[1];

		public static InputMode[] player_to_input_mode = new InputMode[] { InputMode.VirtualGamepad_Hybrid };

		/// <summary>
		/// Last-used source for each index. Changes go through onFavoriteInputModeChanged so the
		/// locks and events stay in step.
		/// </summary>
		public static InputMode[] favoriteInput = new InputMode[] { InputMode.Gamepad };

		private static Command[] command_values;

		private static float _inputScaleUser = 1f;

		public static Dictionary<Command, CommandList> default_input_mapping;

		public static Dictionary<Command, CommandList> input_mapping;

		/// <summary>
		/// Per-player set of commands already triggered this frame. update clears it for awake
		/// players.
		/// </summary>
		public static HashSet<Command>[] already_triggered = new HashSet<Command>[MultiplayerSettings.maxPlayers];

		private static bool content_loaded;

		/// <summary>
		/// Scratch buffer for pruning repeat counters in update, with room for ten commands.
		/// </summary>
		private static Command[] keys = new Command[10];

		/// <summary>
		/// Number of update passes between auto-repeat firings once a command is held.
		/// </summary>
		private static int repeat_timer_maxvalue = 15;

		public static bool InsertingText;

		public static bool Active;

		public static bool turbo_activated_by_touch;

		private static Vector2 off = new Vector2(128f, 64f) / 2f;

		public static int[] free_gamepad_index = new int[0];

		/// <summary>
		/// Per-player repeat counters, advanced by update and compared in repeat and buttonRepeat.
		/// </summary>
		private static Dictionary<Command, int>[] command_repeats_array = new Dictionary<Command, int>[MultiplayerSettings.maxPlayers];

		/// <summary>
		/// Per-player commands marked by repeat since the last update(true). Marked commands keep
		/// their counters.
		/// </summary>
		private static Dictionary<Command, bool>[] command_repeats_press_array = new Dictionary<Command, bool>[MultiplayerSettings.maxPlayers];

		public static Dictionary<object, List<InputOperation>> registered_handlers = new Dictionary<object, List<InputOperation>>();

		/// <summary>
		/// First index is the input, second the operation slot. Each slot list is built by
		/// initialize_handlers_arrays.
		/// </summary>
		internal static List<InputOperation>[][] handlers_by_input_and_type = new List<InputOperation>[MultiplayerSettings.maxPlayers][];

		public static bool clicked_outside_window = false;

		private static object LockHandlers = 0;

		/// <summary>
		/// Values are snapshot lists of owner and operations, stored as object and cast back by
		/// RestoreHandlers and initialize_handlers_arrays.
		/// </summary>
		private static Dictionary<object, object> paused_handlers = new Dictionary<object, object>();

		private static bool skip_gamepad_to_player_1;

		/// <summary>
		/// Per-player frames left asleep. Values of 0 or more mean sleeping, and -1 means awake.
		/// </summary>
		private static int[] _sleeping = new int[4];

		public static bool on_pause_menu;

		private static Microsoft.Xna.Framework.Game game;

		/// <summary>
		/// Current and previous pad states. Each gamepad pass swaps them, and all edge tests
		/// compare the two.
		/// </summary>
		private static GamePadState[] gamepads;

		private static GamePadState[] oldGamepads;

		public static bool connected;

		/// <summary>
		/// When set, a firing pad or keyboard trigger stops the whole pass for the frame instead of
		/// only the current loop. The flag is reset after use.
		/// </summary>
		private static bool multiplayer_break;

		public const bool support_vibration = false;

		public static Action<int, InputMode> FavoriteInputModeChanged;

		/// <summary>
		/// True while the hybrid slot uses the virtual pad. Button queries then leave the favourite
		/// source alone.
		/// </summary>
		public static bool is_virtual_gamepad;

		private const int delayShowTouch = 900;

		private static bool direct_mouse_touch_interaction_suspended;

		private static string chars;

		/// <summary>
		/// Click operations built around the pause and crash hit tests. They are shared instances,
		/// so registering them again is ignored by AddHandler's duplicate check.
		/// </summary>
		private static ClickOperation pause_op = new ClickOperation(new Func<Vector2, bool>(InputManager.pauseButtonPressedCheck), null, false);

		private static ClickOperation crash_op = new ClickOperation(new Func<Vector2, bool>(InputManager.crashButtonPressedCheck), null, false);

		private static Color pauseColor = new Color(196, 196, 196, 196);

		private static float sqrt2 = 0.61f;

		/// <summary>
		/// Direction vectors in numpad order for dir8 and dir8_alt. Index i-1 holds direction i,
		/// with up as positive Y and slot 5 the zero vector.
		/// </summary>
		private static Vector2[] dirs = new Vector2[]
		{
			new Vector2(-InputManager.sqrt2, -InputManager.sqrt2),
			new Vector2(0f, -1f),
			new Vector2(InputManager.sqrt2, -InputManager.sqrt2),
			new Vector2(-1f, 0f),
			new Vector2(0f, 0f),
			new Vector2(1f, 0f),
			new Vector2(-InputManager.sqrt2, InputManager.sqrt2),
			new Vector2(0f, 1f),
			new Vector2(InputManager.sqrt2, InputManager.sqrt2)
		};

		/// <summary>
		/// Per-player best cardinal direction from the last dir8 call that used the stick. It is 0
		/// when the stick was not used.
		/// </summary>
		public static int[] dir4max = new int[MultiplayerSettings.maxPlayers];

		/// <summary>
		/// Names accepted by the string overloads of press and trigger.
		/// </summary>
		private static Dictionary<string, Command> string_to_command = new Dictionary<string, Command>
		{
			{
				":DOWN",
				Command.DOWN
			},
			{
				":LEFT",
				Command.LEFT
			},
			{
				":RIGHT",
				Command.RIGHT
			},
			{
				":UP",
				Command.UP
			},
			{
				":A",
				Command.A
			},
			{
				":B",
				Command.B
			},
			{
				":C",
				Command.C
			},
			{
				":X",
				Command.X
			},
			{
				":Y",
				Command.Y
			},
			{
				":Z",
				Command.Z
			},
			{
				":L",
				Command.L
			},
			{
				":R",
				Command.R
			},
			{
				":SHIFT",
				Command.SHIFT
			},
			{
				":CTRL",
				Command.CTRL
			},
			{
				":ALT",
				Command.ALT
			},
			{
				":F5",
				Command.F5
			},
			{
				":F6",
				Command.F6
			},
			{
				":F7",
				Command.F7
			},
			{
				":F8",
				Command.F8
			},
			{
				":F9",
				Command.F9
			},
			{
				":START",
				Command.START
			},
			{
				":ADD",
				Command.ADD
			},
			{
				":SUBTRACT",
				Command.SUBTRACT
			},
			{
				":EMPTY",
				Command.EMPTY
			}
		};

		/// <summary>
		/// Hides the virtual pad and makes the hybrid slot use the real pad. Only the touch-testing
		/// paths change it.
		/// </summary>
		public static bool hybridgamepad_deactivated = false;

		public static bool pause_deactivated = false;

		/// <summary>
		/// Monitored sets filled by AddHandler and trimmed by DetachAllHandlersFrom. The polling
		/// loops use them to skip inputs no handler cares about.
		/// </summary>
		private static Buttons[] monitored_buttons;

		private static bool monitored_backbutton;

		private static List<Keys> monitored_keys;

		private static List<Keys> monitored_hotkeys;

		private static Buttons[] old_buttons = new Buttons[4];

		/// <summary>
		/// Buttons seen by the previous gamepad handler pass, per input, used to find which buttons
		/// changed.
		/// </summary>
		private static Buttons[] curr_buttons = new Buttons[4];

		/// <summary>
		/// Stick length threshold shared by dir8, dir8_alt and DeadZoneFix.
		/// </summary>
		private static float GamePadStickSensibility = 0.6666f;

		/// <summary>
		/// Per-controller countdown and strength for vibration, advanced once per gamepad pass.
		/// </summary>
		private static int[] gampad_vibration_duration = new int[MultiplayerSettings.maxControllers];

		private static float[] gampad_vibration_force = new float[MultiplayerSettings.maxControllers];

		/// <summary>
		/// Colour restored into player_colors each time capabilities are refreshed.
		/// </summary>
		public static Color[] gamepad_original_colors = new Color[]
		{
			new Color(130, 130, 130, 255),
			new Color(130, 130, 130, 255),
			new Color(130, 130, 130, 255),
			new Color(130, 130, 130, 255)
		};

		private static Color[] player_colors = new Color[MultiplayerSettings.maxPlayers];

		private static GamePadCapabilities[] gamepad_gamepadCapabilities = new GamePadCapabilities[MultiplayerSettings.maxPlayers];

		public static InputManager.NSwitchGamepadMode[] gamepad_gamepadMode = new InputManager.NSwitchGamepadMode[MultiplayerSettings.maxPlayers];

		private static Color[][] gamepad_controller_systemcolors = new Color[MultiplayerSettings.maxPlayers][];

		/// <summary>
		/// Colours shown for each pad, with invalid system colours replaced by grey in
		/// refreshGamePadCapabilities.
		/// </summary>
		public static Color[][] gamepad_controller_colors = new Color[MultiplayerSettings.maxPlayers][];

		private static Dictionary<int, TouchLocation> initial_presses = new Dictionary<int, TouchLocation>();

		private static int showTouchInput = 1;

		public static Color[] controllers_players_default_colors_from_sys_window = new Color[]
		{
			new Color(15, 136, 201),
			new Color(201, 185, 15),
			new Color(201, 37, 15),
			new Color(111, 201, 15)
		};

		public static Color[] current_lightbar_on_controllers = new Color[]
		{
			Color.LightBlue,
			Color.Yellow,
			Color.Red,
			Color.Green
		};

		/// <summary>
		/// Text-input owner for each input index. null means text mode is off.
		/// </summary>
		private static object[] keyboard_input_managers = new object[4];

		private static KeyboardState keyboard = default(KeyboardState);

		private static KeyboardState oldKeyboard = default(KeyboardState);

		public static int keyboard_player = 0;

		/// <summary>
		/// Number of players whose repeat timers and sleep counters update walks through.
		/// </summary>
		public static int PlayerCount = 1;

		/// <summary>
		/// One bit per mapped input index, rebuilt by on_player_to_input_index_changed.
		/// </summary>
		public static int localized_multiplayer_input_state_bitwise;

		public static bool mouse_connected = false;

		public static MouseState mouse;

		public static MouseState oldMouse;

		/// <summary>
		/// Turns window coordinates into game coordinates for the mouse, touches and gestures.
		/// </summary>
		public static Matrix window_to_game_transform;

		public static Vector2 mouse_game_position;

		public static bool override_touch_system;

		/// <summary>
		/// Double-buffered lists of unhandled game-space touches, swapped each Update_Touch.
		/// </summary>
		private static List<TouchLocation> old_game_space_touches = new List<TouchLocation>();

		private static TouchCollection screen_space_touches;

		private static List<TouchLocation> _game_space_touches = new List<TouchLocation>();

		public static Texture2D play_texture;

		public static Texture2D pause_texture;

		public static Texture2D move_texture;

		public static bool oldBackButtonPressed;

		public static bool BackButtonPressed;

		/// <summary>
		/// Per-gesture callbacks. update_gestures hands them samples already converted to game
		/// space.
		/// </summary>
		public static Dictionary<GestureType, Action<GestureSample>> gesture_handlers = new Dictionary<GestureType, Action<GestureSample>>();

		private static TouchCollection old_screen_space_touches;

		private static float _inputScale = 0f;

		private static bool _direct_mouse_touch;

		public static Dictionary<Command, CommandList> fixed_input_mapping;

		/// <summary>
		/// Touch ids already handled by a click. They are skipped by game_space_touches and freed
		/// once the touch ends.
		/// </summary>
		public static HashSet<int> ignored_touches = new HashSet<int>();

		private static InputMode _touch_input_mode = InputMode.VirtualGamepad_Hybrid;

		private static MovementVirtualControlMode _touch_move_mode = MovementVirtualControlMode.Analog;

		private static ButtonsVirtualControlMode _touch_buttons_mode = ButtonsVirtualControlMode.FixedDigital;

		private static bool _building_active;

		public static TouchLocation clicked_outside_window_location;

		private static int right_limit_for_virtual_controls;

		public static Action ControlPositionChangedFromGame;

		public static bool multi_activate_in_android;

		/// <summary>
		/// Owners currently hiding the virtual controls. The controls show again when the set is
		/// empty.
		/// </summary>
		private static HashSet<object> virtualgamepad_locks = new HashSet<object>();

		public const string GAMEPAD_LOCK = "GAMEPAD_LOCK";

		public const string KEYBOARD_LOCK = "KEYBOARD_LOCK";

		public const string SCENELAYER_LOCK = "SCENELAYER_LOCK";

		public const string SCENE_LOCK = "SCENE_LOCK";

		/// <summary>
		/// Pad layout derived from the vibration motors in refreshGamePadCapabilities.
		/// </summary>
		public enum NSwitchGamepadMode
		{
			Complete,
			LeftJoycon,
			RightJoycon
		}

		/// <summary>
		/// Feedback kinds mapped to a duration and force in rumbleOrNotify.
		/// </summary>
		public enum NotificationType
		{
			Normal,
			DamageToPlayer,
			DamageToEnemy,
			MultiplayerRequest,
			CursorMove,
			ActionPlayerWithWeapon,
			TEST,
			Rumble10,
			Rumble20,
			Rumble30,
			Rumble40,
			STOP,
			Rumble_NUAI01,
			Rumble_NUAI02,
			Disabled
		}
	}
}
