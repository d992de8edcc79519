/*
 * Builds the player-slot selection popup. It has a row of DLC icon buttons, three save-slot panels
 * paged with L/R or on-screen arrow buttons, and, when more than one player is allowed, a row of
 * controller icons. Extra gamepads join that row with the confirm button and leave it with the
 * cancel button. The constructor swaps the global default line height, builds the controls through
 * setup, and subscribes to DLC and input events that dispose undoes. Before a slot loads or
 * continues, assign_players rewrites the InputManager player-to-input mapping from the controller
 * states, and then the matching public event is raised.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using Window = PELRILOR.Drawing.Window;
using PELRILOR.Game;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework;
using PELRILOR.Rpg;
using PELRILOR.Input;
using System.Linq;
using Window_NewGameMode = PELRILOR.Windows.Window_NewGameMode;
using PELRILOR.Windows;
using Vocab = PELRILOR.Rpg.Vocab;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Windows
{
	/// <summary>
	/// Метод выбора игрока
	/// </summary>
	public class Window_Selection_Player_MK2 : Window_DB_Popup
    {
        /// <summary>
        /// Массив ControlPlayerSlotPanel, расположенных в порядке первоначального размещения playerInfos
        /// </summary>
        Control_PlayerSlotPanel[] playerSlotPanels;

        GameHeader header;
        /// <summary>
        /// Список используемых DLC
        /// </summary>
        List<DLC> dlc_to_show;

        /// <summary>
        /// Ряд, с которого начинается отображение ноётов
        /// </summary>
        int top_row = 0;

        /// <summary>
        /// Passed to the base constructor; the extra 32 pixels make room for the controller row
        /// when several players are allowed.
        /// </summary>
        public static int fixed_height {
            get {
                if (show_controllers) {
                    return 512;
                } else {
                    return 480;
                }
            }
        }
        public static int fixed_width {
            get {
                return 384;
            }
        }

        /// <summary>
        /// Вызывается когда должны создать Window_NewGameMode
        /// </summary>
        public Action on_additional_player_window_should_create;

        /// <summary>
        /// Holds the global default line height from before construction so dispose can put it
        /// back.
        /// </summary>
        private int saved_line_height;

        Control_Label press_to_join_label;

        /// <summary>
        /// Candidate DLCs in display order. make_controls_list keeps only the visible ones in
        /// dlc_to_show, and dlc_buttons is built parallel to that list.
        /// </summary>
        DLC[] all_dlc_to_show = {
            DLC.DLC1_Survival,
            DLC.fDLC1_Unbreakable,
            DLC.fDLC2_IronMode,
            DLC.fDLC3_RandomWorld,
            DLC.fDLC4_ClassicMode,
            DLC.DeluxeContent,
            DLC.DLC2_Quests,
            DLC.DLC3_Final
        };

        /// <summary>
        /// The icon each DLC button shows at creation, before refresh_dlcs sets its real content.
        /// </summary>
        int locked_icon_index = 1;

        /// <summary>
        /// Окно создания новой игры
        /// </summary>
        public Window_NewGameMode new_game_window;

        /// <summary>
        /// One entry per possible player, pairing the on-screen controller control with the state
        /// this window tracks. Tuple items are read-only, so every state change replaces the whole
        /// tuple and also sets the control's c_state, keeping both halves equal.
        /// </summary>
        internal Tuple<Control_Controller, Controller_State>[] controller_states = new Tuple<Control_Controller, Controller_State>[MultiplayerSettings.maxPlayers];
        private static bool show_controllers {
            get {
                return MultiplayerSettings.maxPlayers > 1;
            }
        }

        /// <summary>
        /// Number of slot panels visible at once; it is also the step by which next_column and
        /// previous_column move top_row.
        /// </summary>
        int nrows = 3;

        /// <summary>
        /// Snapshots of each player's gamepad mode and two controller colours. refresh_all_gamepads
        /// compares the live values against these to decide when a controller icon must be redrawn.
        /// </summary>
        internal InputManager.NSwitchGamepadMode[] controller_modes = new InputManager.NSwitchGamepadMode[MultiplayerSettings.maxPlayers];
        internal Color[] controller_colors_1 = new Color[MultiplayerSettings.maxPlayers];
        internal Color[] controller_colors_2 = new Color[MultiplayerSettings.maxPlayers];

		Control_Button[] dlc_buttons;

		/// <summary>
		/// Lets a slot be treated as connected in update without a gamepad. It is set only by
		/// toggle_player_join with debug true and cleared when that slot leaves.
		/// </summary>
		bool[] debug_join = new bool[4];

		/// <summary>
		/// The first gamepad buttons bound to Command.C and Command.B, read once when the window is
		/// created, so later rebinding is not seen by this window.
		/// </summary>
		Buttons BUTTONA = InputManager.input_mapping[Command.C].buttons.FirstOrDefault();
		Buttons BUTTONB = InputManager.input_mapping[Command.B].buttons.FirstOrDefault();

		/// <summary>
		/// Создаёт новое окошко с шаблонами игроков для загрузки/создания новых
		/// </summary>
		public Window_Selection_Player_MK2()
            : base(fixed_width, fixed_height) {
            suppress_ok_button = true; //Заменяется создающей кнопкой "Новая игра"
			// The global default is set to this window's 28-pixel line height before setup, so
			// controls built there use it; dispose restores the saved value.
			saved_line_height = GraphicSettings.default_line_height;
			line_height = 28;
			GraphicSettings.default_line_height = this.line_height;
			center();
            
            // The event is static and keeps a reference to this window until dispose removes the
            // handler.
            GamePlatformProxyBase.DlcChangedEvent += refresh_dlcs;

            // Must run before ForceSelect, because playerSlotPanels is only created inside setup.
            setup(null);//Creates the window contents
            Control.ForceSelect(0, playerSlotPanels[0].continue_button);

            if (show_controllers) {
                if (controller_states[0].Item2 != Controller_State.Chosen) {
                    toggle_player_join(0, false);
                }
                InputManager.GamePadColorChanged += InputManager_GamePadColorChanged;
            }

            // Paging handlers live only while the window is active. Activated is also called
            // directly here so the first activation registers them too.
            deactivated += Window_Selection_Player_Deactivated;
            activated += Window_Selection_Player_Activated;
            Window_Selection_Player_Activated();//Because when creating a new window it will set ork activate to the new instance

        }
		void Window_Selection_Player_Activated() {

			// Keeps a late activation after dispose from registering handlers again.
			if (disposed) return;

            //Next column on R button pressed
            InputManager.AddHandler(new TriggerOperation(0, next_column, Command.R), this);
            // L pages back through the slots, mirroring R above; both are tied to input 0 only.
            InputManager.AddHandler(new TriggerOperation(0, previous_column, Command.L), this);
		}
		void Window_Selection_Player_Deactivated() {
			// Removes every handler owned by this window on input 0, so L/R stop paging while
			// another window is active.
			InputManager.DetachAllHandlersFrom(this, 0);
		}

		void InputManager_GamePadColorChanged(int id)
        {

        }

		/// <summary>
		/// Отчищает этот объект
		/// </summary>
		public override void dispose() {
            // Teardown mirrors the constructor. It detaches input, disposes the child new-game
            // window, restores the line height, clears the callback, and unsubscribes from DLC
            // changes before the base dispose.
            InputManager.GamePadColorChanged -= InputManager_GamePadColorChanged;
			InputManager.DetachAllHandlersFrom(this, 0);

            if (new_game_window != null) {
                new_game_window.dispose();
            }
            GraphicSettings.default_line_height = saved_line_height;
			on_additional_player_window_should_create = null;

            GamePlatformProxyBase.DlcChangedEvent -= refresh_dlcs;
            base.dispose();
        }

        /// <summary>
        /// Walks dlc_to_show and dlc_buttons in parallel, so both must come from the same
        /// make_controls_list pass. Installed DLCs show their own icon and play the cursor sound;
        /// the others show the DLC_SLOT lock icon and buzz.
        /// </summary>
        void refresh_dlcs() {
            var lock_text = DataBase.system.terms.commands["DLC_SLOT"];
            for (int i = 0; i < dlc_to_show.Count; i++) {
                var data = DlcData.data[dlc_to_show[i]];

                var button = dlc_buttons[i];

                if (data.visible) {
                    if (data.installed_locally) {
                        //Purchased:
                        button.setup($@"\RP\I[{data.icon_index}]", p => { Sound.play_cursor(player_index); return true; });
                    } else {
                        button.setup($@"\I[{lock_text.icon_index}]", p => { Sound.play_buzzer(); return true; });
                    }
                }
            }

        }


        /// <summary>
        /// Заполняет this.control_list содержимым
        /// </summary>
        protected override void make_controls_list(object ext) {

            MyDebug.WriteLine("Controller Sync");
            // Takes the snapshot that refresh_all_gamepads later compares against, for each
            // current player with a connected gamepad.
            for (int i = 0; i < InputManager.player_to_input_index.Length; i++) {
                if (InputManager.Is_GamePadConnected(i)) {
                    InputManager.refreshGamePadCapabilities(InputManager.player_to_input_index[i]);
                    controller_modes[i] = InputManager.gamepad_gamepadMode[InputManager.input_to_gamepad_index[i]];
                    controller_colors_1[i] = InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][0];
                    controller_colors_2[i] = InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][1];
                }
            }
            MyDebug.WriteLine("base.make_controls_list");
            base.make_controls_list(ext);
			int dlc_height = 42;
			int row_height = 102;
			int controller_height = show_controllers ? 72 : 0;
			// Touch layouts get fixed 42-pixel buttons; otherwise the height follows the 28-pixel
			// line height plus lx.
			int control_height = InputManager.touch_friendly_ui ? 42 : this.line_height + lx;

			// Spreads the leftover height above the cancel button over the gaps. For example, with
			// cancel_button.y 500, lx 6 and controllers shown: 500 - 42 - 34 - 306 - 72 + 6 = 52,
			// and 52 / 6 gives 8 pixels per gap in integer division.
			int gap = cancel_button.y - dlc_height - control_height - nrows * row_height - controller_height + lx;
            gap /= (show_controllers ? 6 : 5);

            // Rebuilt on every layout from the current DLC visibility, so a DLC whose visibility
            // changes gets a button only at the next setup.
            dlc_to_show = new List<DLC>();
            foreach(var dlc in all_dlc_to_show) {
                var ddd = DlcData.data[dlc];
                if (ddd.visible) {
                    dlc_to_show.Add(dlc);
                }
            }

			int y = 0;

			// DLC
			{
				List<Control_Button> control_DLCs = new List<Control_Button>();

				// Locked cells:
				for (int i = 0; i < dlc_to_show.Count; i++) {
					// Each button starts as a non-selectable locked cell; refresh_dlcs below gives
					// it its final icon and sound.
					var button = new Control_Button($@"\RP\I[{locked_icon_index}]", () => { Sound.play_cursor(player_index); });
					button.selectable = false;
					control_DLCs.Add(button);

					add_control(button);
				}
				dlc_buttons = control_DLCs.ToArray();

				// Lays out every frame sub-control except the first as one evenly spaced row at
				// the current y.
				frame.distribute_horizontal(1, frame.sub_controls.Skip(1), new Rect(0, y, frame.width, dlc_height + lx), null);
				refresh_dlcs();

				y = last_added_control.bottom + gap;
			}

            // Without the controller row the arrows sit above the slots; with it they move below
            // the slots, next to the controllers.
            if (!show_controllers) {
				// [Prev] [Next]
				add_control(new Control_Button("<<", previous_column));
				add_control(new Control_Button(">>", next_column));
				// Reverse, Take(2) and Reverse pick the two arrow buttons just added, in the order
				// they were added.
				frame.distribute_horizontal(1, frame.sub_controls.Reverse().Take(2).Reverse(), new Rect(0, y - 6, frame.width, control_height + lx), null);

				y = last_added_control.bottom + gap;
			}

            var info_panels = new List<Control_PlayerSlotPanel>();

            for (int i = 0; i < nrows; i++) {
                var frec = new Rect(lx, y, frame.width - 2 * lx, row_height);
                // ElementAtOrDefault gives null past the end of playerInfos, which yields an empty
                // slot panel; continuing from such a slot creates a new player.
                var slot = new Control_PlayerSlotPanel(DataBase.playerInfos.ElementAtOrDefault(i + top_row), frec);
                slot.create_pressed = on_create_pressed;
                slot.remove_pressed = on_remove_pressed;
                slot.rename_pressed = on_rename_pressed;
                slot.load_pressed = on_load_pressed;
                slot.continue_pressed += on_continue_pressed;
                info_panels.Add(slot);

                add_control(slot);

                y = last_added_control.bottom + gap;
            }
            playerSlotPanels = info_panels.ToArray();

            if (show_controllers) {
				// [Prev] [Next]
				add_control(new Control_Button("<<", previous_column));
				add_control(new Control_Button(">>", next_column));
				frame.distribute_horizontal(1, frame.sub_controls.Reverse().Take(2).Reverse(), new Rect(0, y - 6, frame.width, control_height + lx), null);

				y = last_added_control.bottom + gap;

                //Text PRESS START:
                this.press_to_join_label = new Control_Label(DataBase.system.terms.commands["title_player_press_to_join"].name.localization, 1) {
                    x = 0,
                    y = y, 
                    width = this.width, 
                    height = this.line_height,
                    font_color = new PELRILOR.Base.Color(255f, 255f, 255f, 255f)
                };
				add_control(this.press_to_join_label);


                //Controllers:
                var control_controllers = new List<Control_Controller>();
                for (int i = 0; i < MultiplayerSettings.maxPlayers; i++) {
                    Controller_State c_state;
                    // Player 0 always starts joined. Other slots start as Connected when a gamepad
                    // is present, otherwise as Diconnected.
                    if (i == 0) {
                        c_state = Controller_State.Chosen;
                    } else if (InputManager.Is_GamePadConnected(i)) {
                        c_state = Controller_State.Connected;
                    } else {
                        c_state = Controller_State.Diconnected;
                    }
                    var control_controller = new Control_Controller(c_state, i);
                    control_controller.fixed_aspect_ratio = true;
                    control_controllers.Add(control_controller);
                    add_control(control_controller);

					controller_states[i] = new Tuple<Control_Controller, Controller_State>(control_controller, c_state);
                }
                // Puts the controller icons in a 60-pixel band that starts controller_height - 54
                // pixels below the press-to-join label.
                Rect r3 = new Rect(0, press_to_join_label.y + controller_height - 48 - 6, frame.width, 60);
                this.frame.distribute_horizontal(1, control_controllers, r3);

            }

        }

		/// <summary>
		/// Показывает следующий столбик слотов (с 4 игроками)
		/// </summary>
		/// <returns></returns>
		private bool next_column() {
            if (!active) return false;
            Sound.play_cursor(player_index);
            // Counts pages with one spare position for a new player. For example, 7 saved players
            // with nrows 3 give (7 + 3) / 3 = 3 pages, so top_row cycles 0, 3, 6, 0. With 6
            // players there are also 3 pages, and the last one is all empty slots.
            int columns = (DataBase.playerInfos.Length + nrows) / nrows;
            // Adding columns * nrows before the modulo keeps the result non-negative when stepping
            // back: from top_row 0 with 3 pages, (9 + 0 - 3) % 9 = 6.
            top_row = (columns * nrows + top_row + nrows) % (columns * nrows);

            refresh_info_panels();

            return true;
        }
        private bool previous_column() {
            if (!active) return false;
            Sound.play_cursor(player_index);
            int columns = (DataBase.playerInfos.Length + nrows) / nrows;
            top_row = (columns * nrows + top_row - nrows) % (columns * nrows);
            
            refresh_info_panels();
            return true;
        }
        /// <summary>
        /// Обновляет информацию в слотах
        /// </summary>
        public void refresh_info_panels() {
            for (int i = 0; i < nrows; i++) {
                // Reloads each visible panel from playerInfos at top_row + i; indices past the end
                // give empty panels.
                playerSlotPanels[i].setup(DataBase.playerInfos.ElementAtOrDefault(i + top_row));
            }
        }
        void on_create_pressed(PlayerInfo info) {
            Sound.play_ok();
            create_pressed?.Invoke(info);
            // Refreshes after the event so changes that its handlers make to playerInfos show in
            // the panels.
            refresh_info_panels();
        }
        void on_remove_pressed(PlayerInfo info) {
            Sound.play_ok();
            remove_pressed?.Invoke(info);
            refresh_info_panels();
        }
        void on_rename_pressed(PlayerInfo info) {
            Sound.play_ok();
            rename_pressed?.Invoke(info);
        }
        void on_load_pressed(PlayerInfo info) {
            Sound.play_ok();
            // The InputManager mapping is fixed before load_pressed handlers run, so they see the
            // final player count.
            assign_players();
            load_pressed?.Invoke(info);
        }
        void on_continue_pressed(PlayerInfo info) {
            Sound.play_ok();
            assign_players();
            // An empty slot opens the new-game popup instead of continuing. Its OK button routes
            // the edited PlayerInfo through on_create_pressed.
            if (info == null) {
                var win = make_add_edit_window(info);
                win.ok_clicked += () => {
                    this.on_create_pressed(win.current_feature);
                };
                show_popup(win);
                on_additional_player_window_should_create?.Invoke();
            } else {
				this.continue_pressed?.Invoke(info);
			}

        }

        /// <summary>
        /// A null input becomes a fresh PlayerInfo with the localized default name, validated
        /// before use. The popup is kept in new_game_window so dispose can dispose it.
        /// </summary>
        protected Window_Pop_AddEdit<PlayerInfo> make_add_edit_window(PlayerInfo input) {
            if (input == null) {
                var defaultName = Vocab.get("negame_default_slot_name");
                input = new PlayerInfo() { name = defaultName };
                input.validate_name();
            }
            new_game_window = new Window_NewGameMode(input);
            // Combining with the event copies its handler list at this moment, so handlers added
            // to continue_pressed later are not reached from the popup.
            new_game_window.start_new_game_pressed += continue_pressed;

            return new_game_window;
        }

        /// <summary>
        /// Builds the player-to-input mapping from the controller states. For example, states
        /// Chosen, Connected, Chosen, Diconnected give player_to_input_index [0, 2] and PlayerCount
        /// 2.
        /// </summary>
        void assign_players() {
            //Should avoid doing invalidate before separate playerSlotPanels[0].continue_pressed call, to avoid rendering an additional frame
            if (controller_states.Length > 1 && show_controllers) {
                int count = controller_states.Where(x => x.Item2 == Controller_State.Chosen).Count();
                // With nobody chosen, the mapping falls back to a single player on input 0, the
                // same as when controllers are not shown.
                if (count == 0) {
                    //Avoid having no players to play the game
                    InputManager.PlayerCount = 1;
                    InputManager.player_to_input_index = new int[1];
                    InputManager.on_player_to_input_index_changed();
                    MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString());
                    InputManager.free_gamepad_index = InputManager.GetDefaultFreeInputIndex();
                } else {
                    InputManager.PlayerCount = count;
                    InputManager.player_to_input_index = controller_states.Select((tuple, index) => tuple.Item2 == Controller_State.Chosen ? index : -1).Where(x => x >= 0).ToArray();
                    InputManager.on_player_to_input_index_changed();
                    MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString());
                    InputManager.free_gamepad_index = MultiplayerSettings.maxPlayers.Times().Where(x => !InputManager.player_to_input_index.Contains(x)).ToArray();
                }
            } else {
                InputManager.PlayerCount = 1;
                InputManager.player_to_input_index = new int[1];
                InputManager.on_player_to_input_index_changed();
                MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString());
                InputManager.free_gamepad_index = InputManager.GetDefaultFreeInputIndex();
            }
        }



		public event Action<PlayerInfo> continue_pressed;
		public event Action<PlayerInfo> load_pressed;
		public event Action<PlayerInfo> remove_pressed;
		public event Action<PlayerInfo> rename_pressed;
		public event Action<PlayerInfo> create_pressed;

		public override void update() {
            base.update();

            if (!this.active) return;//IMPORTANT to avoid interference with input manager


            if (show_controllers) {

                // Gamepad mode and colour checks run only on the three-second timer tick rather
                // than every frame.
                if (GlobalTimers.threeSecond_timer_flag) {
                    refresh_all_gamepads();
                }

                // Starts at 1, so slot 0 is never changed here and the first player stays joined.
                for (int i = 1; i < MultiplayerSettings.maxPlayers; i++) {
                    if (InputManager.Is_GamePadConnected(i) || debug_join[i]) {
                        if (InputManager.buttonClick(i, BUTTONA)) {
                            if (controller_states[i].Item2 != Controller_State.Chosen) {
                                toggle_player_join(i);
                            }
                        }
                        // The else-if below runs only when B was not clicked this frame, so a
                        // leave request is not overwritten by the reconnect step.
                        if (InputManager.buttonClick(i, BUTTONB)) {
                            if (controller_states[i].Item2 == Controller_State.Chosen) {
                                toggle_player_join(i);
                            }
                        }
                        //Not connected => connected or chosen => chosen
                        else if (controller_states[i].Item2 != Controller_State.Connected && controller_states[i].Item2 != Controller_State.Chosen) {
                            // A gamepad that has returned to a Diconnected slot is shown as
                            // Connected; a Chosen slot stays Chosen.
                            controller_states[i].Item1.c_state = Controller_State.Connected;
							controller_states[i] = new Tuple<Control_Controller, Controller_State>(controller_states[i].Item1, Controller_State.Connected);
                        }
                    } else if (controller_states[i].Item2 != Controller_State.Diconnected) {
                        // A lost gamepad drops its slot to Diconnected even if it had joined, so
                        // assign_players no longer counts it.
                        controller_states[i].Item1.c_state = Controller_State.Diconnected;
						controller_states[i] = new Tuple<Control_Controller, Controller_State>(controller_states[i].Item1, Controller_State.Diconnected);
					}
                }
            }
        }
        /// <summary>
        /// For each current player with a connected gamepad, this compares the live mode and both
        /// colours against the snapshots. Any difference re-reads and redraws that controller icon
        /// and updates the snapshot.
        /// </summary>
        void refresh_all_gamepads() {
            for (int i = 0; i < InputManager.player_to_input_index.Length; i++) {
                if (InputManager.Is_GamePadConnected(i)) {
                    InputManager.refreshGamePadCapabilities(InputManager.player_to_input_index[i]);
                    if (controller_modes[i] != InputManager.gamepad_gamepadMode[InputManager.input_to_gamepad_index[i]]) {
                        controller_states[i].Item1.set_data();
                        controller_states[i].Item1.Invalidate(false);
                        MyDebug.WriteLine($"Controller {i} invalidated");
                        controller_modes[i] = InputManager.gamepad_gamepadMode[InputManager.input_to_gamepad_index[i]];
                    }
                    if (controller_colors_1[i] != InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][0]) {
                        controller_states[i].Item1.set_data();
                        controller_states[i].Item1.Invalidate(false);
                        MyDebug.WriteLine($"Controller {i} invalidated");
                        controller_colors_1[i] = InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][0];
                    }
                    if (controller_colors_2[i] != InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][1]) {
                        controller_states[i].Item1.set_data();
                        controller_states[i].Item1.Invalidate(false);
                        MyDebug.WriteLine($"Controller {i} invalidated");
                        controller_colors_2[i] = InputManager.gamepad_controller_colors[InputManager.input_to_gamepad_index[i]][1];
                    }

                }
            }
            MyDebug.WriteLine("Sync");
        }



        /// <summary>
        /// Flips a slot between Chosen and Connected on both the control and the tuple. Leaving
        /// always sets Connected; update corrects it to Diconnected if the gamepad is gone.
        /// </summary>
        private void toggle_player_join(int i, bool debug = false) {
            if (controller_states[i].Item1.c_state != Controller_State.Chosen) {
                controller_states[i].Item1.c_state = Controller_State.Chosen;
                controller_states[i] = new Tuple<Control_Controller, Controller_State>(controller_states[i].Item1, Controller_State.Chosen);

                if (debug) debug_join[i] = true;
            } else {
                controller_states[i].Item1.c_state = Controller_State.Connected;
                controller_states[i] = new Tuple<Control_Controller, Controller_State>(controller_states[i].Item1, Controller_State.Connected);
                debug_join[i] = false;
            }
        }
    }
}
