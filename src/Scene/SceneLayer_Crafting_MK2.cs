/*
 * Runs one player's crafting or recipe-book screen as a layer over the map. It shows a crafting
 * list window, a description window to its right, and an optional overlay drawn on top of the list
 * that is used to inspect entries and compare an actor's equipment. start builds and positions the
 * windows, and update drives them each frame and dispatches update_input, which routes keys,
 * gamepad and touch into crafting, sorting, tracking, actor choice and equipment comparison.
 * Popups take focus while open and return it to the main window through their cancel handlers. The
 * layer shares the map scene's per-player quickslot, clock and survival sprites, switching their
 * crafting and equip modes on while open and back off in begin_close and terminate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Windows;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Input;
using WindowManager = PELRILOR.Windows.WindowManager;
using PELRILOR.SpriteSet;
using Rect = PELRILOR.Base.Rect;

namespace PELRILOR.Scene
{
    internal class SceneLayer_Crafting_MK2 : SceneLayer_MenuBase
    {
        //windows
        private Scene_Map scene_map;
        /// <summary>
        /// Right-hand panel showing the recipe and details of the entry chosen in main_window. Its
        /// selected_changed event moves focus away from the list.
        /// </summary>
        private PELRILOR.Windows.Window_Craft_Description description_window;
        /// <summary>
        /// Overlay with the same rectangle as main_window, drawn above it. It shows either the
        /// detail of a control picked in the right panel or an actor's equipped item while
        /// comparing. It stays null until first needed and is disposed in terminate.
        /// </summary>
        private PELRILOR.Windows.Window_Craft_Description description_window_left;
        private PELRILOR.Windows.Window_Crafting_Mk2 main_window;
        /// <summary>
        /// Sorting-mode popup. It is non-null only while open, and several checks treat null as
        /// closed.
        /// </summary>
        private PELRILOR.Windows.Window_Choose_Sorting window_sorting;
        /// <summary>
        /// Actor-choice popup for who receives a crafted item. It is non-null only while open;
        /// while it exists, update forwards updates to it instead of running touch selection on the
        /// list.
        /// </summary>
        private Window_Command_ActorChoice pop_actors_window;

        /// <summary>
        /// Control that was selected at the previous check in update_description_left. Comparing
        /// against it makes that method act only when the selection changes. Cancelling the overlay
        /// resets it to null so the next selection is handled again.
        /// </summary>
        private Control last_control;

        private bool multiplayer_mode;
        /// <summary>
        /// True with more than two players; passed to create_hint_sprites_on_more_lines when
        /// building effect hints.
        /// </summary>
        private bool overlap_hints;

        private bool is_recipe_book;

        private bool from_inventory;

        /// <summary>
        /// Multi-line hint sprites describing the tag of the control selected in the left overlay.
        /// They are replaced on each new selection there and disposed once the selection leaves the
        /// overlay.
        /// </summary>
        private List<Sprite> effect_sprites = new List<Sprite>();

        /// <summary>
        /// Yields only the list and the right panel, not the left overlay.
        /// </summary>
        private IEnumerable<Window> _windows
		{
			get
			{
				yield return main_window;
				yield return description_window;
			}
		}
		/// <summary>
		/// Yields all three windows, and any of them may be null, so the popup close handlers check
		/// each one before reactivating it.
		/// </summary>
		internal override IEnumerable<Window_Base> get_all_windows()
		{
			yield return main_window;
			yield return description_window;
			yield return description_window_left;
		}

		/// <summary>
		/// Only drops the references; disposal of the left overlay happens in terminate.
		/// </summary>
		protected override void clear_all_windows()
		{
			main_window = null;
			description_window = null;
			description_window_left = null;
		}

		/// <summary>
		/// Button-hint sprites. Each is built once, on first need, by update_sprites_select_recipe;
		/// afterwards only its visibility is toggled. terminate disposes them.
		/// </summary>
		private Sprite hint_sprite_sort;

        private Sprite hint_sprite_inspect;

        private Sprite hint_sprite_continue_craft;

        private Sprite hint_sprite_mode;

        private Sprite hint_sprite_ctrl;

        private Sprite hint_sprite_compare;

		/// <summary>
		/// Touch sort button, created only when the touch-friendly UI is on.
		/// </summary>
		private Sprite sort_sprite;

		/// <summary>
		/// Kind of main_window's current category, copied each frame during the ingredient phases
		/// by update_equip_sprites; -1 until then. Kinds 0 to 4 switch the quickslot into equip
		/// mode, and begin_compare uses this value for its equipment lookup.
		/// </summary>
		public int category_type = -1;

        /// <summary>
        /// Auto-repeat counters for crafting repeatedly while SHIFT is held in the Create phase;
        /// the stepping is traced in update_input.
        /// </summary>
        int delay = 0;
        int max_delay = 0;

        /// <summary>
        /// Sort button rectangle in viewport coordinates. Touch testing maps it to screen space
        /// with draw_transform before comparing.
        /// </summary>
        Rectangle sort_rectangle;

        /// <summary>
        /// Set when a touch is released on the sort button; update_input consumes it exactly like
        /// an X press.
        /// </summary>
        bool open_sorting = false;

        /// <summary>
        /// True while the left overlay shows an actor's equipped item. While it is set,
        /// rectangle_scene is empty and B or an outside click ends the comparison before anything
        /// else.
        /// </summary>
        bool compare_actor_equip_active=false;

        /// <summary>
        /// from_inventory decides whether closing returns to the inventory layer. The constructor
        /// repositions this player's track window for crafting and marks the quickslot as crafting;
        /// terminate undoes both.
        /// </summary>
        public SceneLayer_Crafting_MK2(int player_index, bool is_recipe_book, bool from_inventory):
            base(player_index)
        {
            this.is_recipe_book=is_recipe_book;
            this.from_inventory = from_inventory;

            Scene_Map map = SceneManager.scene as Scene_Map;
            if (map != null)
            {
                map.repos_track_window(player_index, true);
            }

			map.quickslot_windows[player_index].crafting_activate = true;
		}


        /// <summary>
        /// Chooses where closing leads: back to the inventory layer, to a given scene, or to the
        /// map. Only the map case restores the map's clock, quickslot and survival sprites.
        /// </summary>
        public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
        {
            // A crafting screen opened from the inventory returns to a new inventory layer unless
            // an item is being placed. In that case update has already cleared from_inventory, so
            // the layer closes to the map.
            if (next_scene == null && from_inventory && !main_window.place)
			{
                next_scene = SceneManager.create_inventory_layer_from_sublayer(player_index, true, is_recipe_book, -1);	// シーンレイヤーを生成
			}

            // Still no next scene means the player returns to the map, so the map UI hidden in
            // start is restored here.
            if (next_scene == null)
			{
                closing_to_map = true;

                if (singleplayer)
                {
                    (master_scene as Scene_Map).clock_spriteset.interaction_enabled = true;
                }

                if (scene_map.clock_spriteset.Hidden) {
                    scene_map.clock_spriteset.show();
				}
                if (scene_map.quickslot_windows[player_index].Hidden) {
					// With the touch UI, the quickslot stays hidden if this player has started
					// building.
					if (!InputManager.touch_friendly_ui || !GameLogic.temp.start_building[player_index])
					{
						scene_map.quickslot_windows[player_index].show();
					}
				}

				// The survival sprites are repositioned because start may have hidden them or
				// shifted the layer to avoid them.
				scene_map.repos_survival_spritesets(player_index, true);
			}
			// from_inventory is passed as KeepUIHidden, so the map UI stays hidden when control
			// goes back to the inventory.
			base.begin_close(from_inventory, next_scene);
		}

		internal override void dispose_main_viewport()
		{
			base.dispose_main_viewport();
		}

		//begin
		internal override void start()
		{
            base.start();
			// Popups and the sort button use viewport.z + 1 so they draw above this layer's
			// windows.
			viewport.z = 205;
            Game_Event the_event = null;

			// The player's running event, if its id is positive and present in the map, narrows
			// the crafting tags scanned around the player. Otherwise null is passed.
			int last_event = GameLogic.map.interpreters[player_index].event_id;
			if (last_event > 0)
			{
				GameLogic.map.events.TryGetValue(last_event, out the_event);
			}

			player.refresh_crafting_tags_around(the_event);

            scene_map = (SceneManager.scene as Scene_Map);

			// The quick bar is blocked while crafting; terminate does not unblock it directly.
			player.block_quick_bar(true);

			// In single player the clock stops taking interaction; begin_close re-enables it when
			// returning to the map.
			if (singleplayer)
            {
                scene_map.clock_spriteset.interaction_enabled = false;
                scene_map.clock_spriteset.update();
            }

            if (InputManager.touch_friendly_ui && !scene_map.clock_spriteset.Hidden)
            {
                scene_map.clock_spriteset.hide();
            }

            // Window gap: single player uses 6 (grid cells 4). Multiplayer uses 0 when either
            // render dimension is at or below 1280x720, and otherwise 3 (grid cells 3). In the 0
            // case the cell spacing is left as it was.
            if (!singleplayer)
			{
                if (GraphicSettings.render_width<=1280 || GraphicSettings.render_height<=720)
                {
                    window_spacing = 0;
                }else
                {
                    window_spacing = 3;
					Window_InventoryGrid_Base.cell_spacing = 3;
				}
			}else
            {
                window_spacing = 6;
				Window_InventoryGrid_Base.cell_spacing = 4;
			}

			if (GameLogic.players.Length>1)
            {
                multiplayer_mode = true;
            }

			// Per-player space: width is quartered with two or more players and height halved with
			// three or more. Example: 1920x1080 with two players gives 480x1080, so both windows
			// are 255 wide and 343 tall.
			int viewport_width = GraphicSettings.render_width / (GameLogic.players.Length > 1 ? 4 : 1);
            int viewport_height = GraphicSettings.render_height / (GameLogic.players.Length > 2 ? 2 : 1);

            int main_window_width = Math.Min(viewport_width, 255);
            int description_window_width = Math.Min(viewport_width, 255);

            int window_real_height = Math.Min(viewport_height, 343);

            // The touch zoom UI and single player both force a height of 392, ignoring the
            // per-player cap.
            if (InputManager.touch_zoom_ui)
            {
				window_real_height = 392;
			}else
            {
                if (singleplayer)
                {
					window_real_height = 392;
				}
			}

            if (GameLogic.options.zoom_windows)
            {
				change_viewport_zoom_and_transform(new List<Viewport> { viewport });
			}

			// Centres the pair of windows plus the gap. Example: 1920 wide with widths 255 + 255
			// and spacing 6 gives x = (1920 - 516) / 2 = 702.
			int target_x = (GraphicSettings.render_width - main_window_width - description_window_width-window_spacing) / 2;
            int target_y = (GraphicSettings.render_height - window_real_height) / 2;

			int event_id = GameLogic.map.interpreters[player_index].event_id;
            main_window = new Window_Crafting_Mk2(player_index, target_x, target_y, main_window_width, window_real_height, event_id, is_recipe_book);

            // main_window raises this with another player's id when that player's open inventory
            // must redraw.
            main_window.other_player_request_refresh += other_player_request_refresh;

            main_window.viewport = viewport;
            main_window.transitionBehav = PELRILOR.Drawing.TransitionBehaviour.top;
            multiplayer_mode = GameLogic.players.Length > 1;

            overlap_hints = GameLogic.players.Length > 2;

            // The right panel is placed beside the main window here only provisionally; it is
            // moved again once setBounds has moved the main window.
            description_window = new Window_Craft_Description(player_index, multiplayer_mode, main_window.right + window_spacing, main_window.y, description_window_width, main_window.height, GameLogic.map.interpreters[player_index].event_id, 
                is_recipe_book? Control_ItemDescription_Panel.Usage.RecipeBook : Control_ItemDescription_Panel.Usage.Inventory,//usage
                null,
                null);
            description_window.description_panel.show_param_updown = false;

            description_window.selected_changed += Description_window_selected_changed;
            description_window.transitionBehav = PELRILOR.Drawing.TransitionBehaviour.bottom;

            int input_index = InputManager.player_to_input_index[player_index];
			// setBounds receives the size of the whole block from the main window's left edge to
			// the panel's bottom-right. Both windows are then re-anchored to bounds, the panel
			// again at main_window.right + window_spacing, so they stay together.
			setBounds(input_index, description_window.right - main_window.x, description_window.bottom - main_window.y);
			main_window.x = bounds.x;
			main_window.y = bounds.y;

			description_window.viewport = viewport;
			description_window.x = main_window.right + window_spacing;
			description_window.y = main_window.y;

            // The panel shows recipes but not durability. It starts with the first category's text
            // until the list selects something.
            description_window.show_recipe = true;
            description_window.show_current_durability = false;
            description_window.category_string_desc = main_window.get_first_cat_item_description();
            // From here main_window pushes selection changes into the panel it now references.
            main_window.description_window = description_window;
            description_window.refresh();

            if (InputManager.touch_friendly_ui)
            {
                create_sprite_sort();
            }

			// Activating and selecting the list hands it this player's input focus.
			main_window.activate(true);

			WindowManager.Select(player_index, main_window);

            // In survival mode, shifts the layer right if its centred position would overlap the
            // survival gauges on the left. If even a right-aligned layer cannot clear them, the
            // gauges are hidden instead.
            if (GameLogic.IsSurvivalMode)
            {
                Spriteset_SurvivalGUI survival_spriteset = scene_map.survival_spritesets[player_index];
                SpriteSet_QuickSlot quickslot_window = scene_map.quickslot_windows[player_index];
                float total_width = main_window.width + description_window.width+window_spacing;
                if (ApplicationSettings.VerticalQuickBar)
                {
                    // A vertical quick bar adds its width, converted from the quickslot's zoom to
                    // this viewport's zoom, to the space the layer must leave.
                    total_width += quickslot_window.width * quickslot_window.viewport.zoom / viewport.zoom;
                }
                Vector2 survival_pos = Vector2.Zero;

                // survival_pos becomes the screen-space right edge of the gauges. Detailed mode
                // measures the icon, padding and text column, and compact mode uses the
                // spriteset's full width.
                if (survival_spriteset.detailed_mode)
                {
                    survival_pos =  Vector2.Transform(new Vector2(survival_spriteset.X+24+4+Spriteset_SurvivalGUI.text_width,0), survival_spriteset.viewport.draw_transform);
                }else
                {
                    survival_pos = Vector2.Transform(new Vector2(survival_spriteset.X + survival_spriteset.Width, 0), survival_spriteset.viewport.draw_transform);
                }

                survival_pos.X -= GraphicSettings.safezone_offset_left_px;

                int real_window_width = GraphicSettings.render_width - GraphicSettings.safezone_offset_left_px - GraphicSettings.safezone_offset_right_px;

                // target_x_should is the start x when the block touches the right safe edge;
                // target_x_centered is the start x when centred.
                float target_x_should = (real_window_width - total_width * viewport.zoom);
                float target_x_centered = (real_window_width - total_width * viewport.zoom) / 2;

                // Example: usable width 1920 with a 516 wide block at zoom 1 gives a centred x of
                // 702 and a right-aligned x of 1404. Gauges ending at 800 give scene_offset_x =
                // 800 - 702 = 98. Gauges ending past 1404 get hidden.
                if (target_x_centered < survival_pos.X)
                {
                    if (target_x_should > survival_pos.X)
                    {
                        scene_offset_x = (int)(survival_pos.X - ((real_window_width - total_width * viewport.zoom) / 2));
                    }
                    else
                    {
                        scene_offset_x = 0;
                        survival_spriteset.hide();
                    }
                }
			}
		}

		/// <summary>
		/// Builds the touch sort button as a 48x48 copy of one icon from the squared icon set,
		/// placed 10 pixels left of the main window's top edge and attached to the window as a
		/// child.
		/// </summary>
		void create_sprite_sort()
		{
			sort_sprite = Sprite.Create();
			sort_sprite.viewport = viewport;
            // Visible unless touch testing is on, with the hybrid virtual gamepad as the
            // exception.
            sort_sprite.visible = !InputManager.testing_touch || InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid;

			int icon_index = 1092;
			Bitmap icon_set = GraphicCache.system("IconSetSquared");
			sort_sprite.bitmap = new Bitmap(48, 48);
			sort_sprite.bitmap.blt(new Rect(0, 0, 48, 48), icon_set, IconSet.rect(icon_index));

			sort_sprite.zoom_y = sort_sprite.zoom_x= 1;
			sort_sprite.oy = 0;
			sort_sprite.ox = 0;
			sort_sprite.z = viewport.z + 1;
			sort_sprite.x = (main_window.x) - (sort_sprite.width) -10;
			sort_sprite.y = (main_window.y);
            main_window.add_child(sort_sprite);

            // Cached after the sprite is positioned; touch hit tests and other_rectangles_scene
            // read this rectangle.
            sort_rectangle = new Rectangle(sort_sprite.x, sort_sprite.y, sort_sprite.width, sort_sprite.height);
		}

        /// <summary>
        /// The touch back button is created only after the opening transition ends. It sits 10
        /// pixels left of the main window and is vertically centred on it.
        /// </summary>
        protected override void OnTransitionInFinished()
        {
            base.OnTransitionInFinished();

            if (InputManager.touch_friendly_ui)
            {
                create_back_sprite();
                positionate_back_sprite(main_window.x - (back_sprite.width) - 10, main_window.y + main_window.height / 2 - back_sprite.height / 2);
            }
        }

        /// <summary>
        /// Tells another player's open inventory layer, if any, that its contents changed after
        /// this crafting screen affected it.
        /// </summary>
        public void other_player_request_refresh(int id_player)
        {
            if (SceneLayer_Inventory2.player_to_open_scene_inventory.ContainsKey(id_player))
			{
				SceneLayer_Inventory2.player_to_open_scene_inventory[id_player].on_inventory_changed();
			}
        }

        /// <summary>
        /// When the right panel takes the selection, the list is deactivated. Outside category
        /// selection the left overlay is also prepared, hidden, so inspecting can fill it.
        /// </summary>
        void Description_window_selected_changed(object sender, EventArgs e)
        {
            if (description_window.selected)
            {
                main_window.deactivate();

				if (main_window.phase != Crafting_Phase.Select_Category)
				{
					if (description_window_left == null || !description_window_left.visible)
					{
						create_description_left();
					}
				}
            }
        }
        void create_description_left()
        {
            // Reuses an existing overlay or creates one over the main window's rectangle with
            // event id -1. It is drawn two layers above the list so it covers it when shown.
            description_window_left = description_window_left == null ? new Window_Craft_Description(
               player_index, 
               multiplayer_mode, 
               this.main_window.x, 
               main_window.y, 
               main_window.width, 
               main_window.height, 
               -1,
               is_recipe_book ? Control_ItemDescription_Panel.Usage.RecipeBook : Control_ItemDescription_Panel.Usage.Inventory,//usage
                      null,
                      null):
            description_window_left;
            description_window_left.show_recipe = true;
            description_window_left.viewport = main_window.viewport;
            description_window_left.z = main_window.z + 2;

            // Always starts hidden; callers show it once it has content.
            description_window_left.hide();
        }

        /// <summary>
        /// Tracking and player-request popups update every frame. The main windows and sorting
        /// popup pause while this player's message box is busy.
        /// </summary>
        internal override void update_all_windows()
        {
            if (main_window.window_trackedit != null) {
				main_window.window_trackedit.update();
			}
			if (main_window.window_player_request != null)
			{
				main_window.window_player_request.update();
			}

			if (!GameLogic.messages[player_index].busy)
			{
				description_window.update();
				main_window.update();

                if (description_window_left != null)
                {
                    description_window_left.update();
                }
                if (window_sorting != null)
                {
                    window_sorting.update();
                }
			}
        }
		//update
		internal override void update()
		{
            // The clock is updated every frame in single player, even during transitions.
            if (singleplayer)
            {
				scene_map.clock_spriteset.update();
			}
			// While fading in or out, only the base layer runs, so no input or window logic is
			// applied.
			if (transitioning)
			{
                base.update();
				return;
			}


			// The list raises this flag when a crafted item needs an owner. The popup opens once,
			// the flag is cleared, and both windows give up focus to it.
			if (main_window.flag_actor_needs_choice_open)
			{
				setup_window_actor_choice();

				main_window.flag_actor_needs_choice_open = false;
				main_window.deactivate();
                description_window.deactivate();
			}

			if (pop_actors_window != null)
			{
				pop_actors_window.update();
			}else
			{
				// Touch selection on the list runs only when the list is inactive and no overlay,
				// tracking editor, actor popup or sorting popup is showing.
				if (!main_window.active)
				{
					if (description_window_left == null || !description_window_left.visible)
					{
						if (main_window.window_trackedit==null || !main_window.window_trackedit.visible)
						{
							if (window_sorting == null)
							{
								main_window.update_touch_selection(true);
							}
						}
					}
				}
			}

            // When extra inventories change, the crafting tags around the player are rescanned the
            // same way as in start.
            if(GameLogic.temp.additional_inventories_needs_refresh[player_index])
            {
				Game_Event the_event = null;

				int last_event = GameLogic.map.interpreters[player_index].event_id;
				if (last_event > 0)
				{
					GameLogic.map.events.TryGetValue(last_event, out the_event);
				}
				player.refresh_crafting_tags_around(the_event);
			}

            // Placing a crafted item closes the layer to the map. Clearing from_inventory stops
            // begin_close from reopening the inventory and keeps the map UI from staying hidden.
            if (main_window.place)
            {
                from_inventory = false;

                begin_close(false);
                base.update();
            }
            else
            {
                // Order matters: cursor movement and base update run first, then popups are
                // positioned, and only when no message is busy are input, hints and the overlay
                // processed.
                update_cursor_movement();
				base.update();
				update_pos_trackwindow();
                update_pos_requestplayerwindow();

                if (!GameLogic.messages[player_index].busy)
                {
                    update_input();
                    update_sprites();
                    update_description_left();
                }
            }
		}

        /// <summary>
        /// Tracks touches by id across frames. A release acts as a tap: on the sort button it
        /// requests sorting, and on a quickslot equip slot it starts comparing that actor. Presses
        /// and moves update the stored touch lists.
        /// </summary>
        protected override void update_mouse_touch_movement()
        {
            // A tap outside the windows is left for update_input to treat as cancel.
            if (InputManager.clicked_outside_window)
                return;

            for (int i = 0; i < InputManager.game_space_touches.Count(); i++)
            {
                TouchLocation touch = InputManager.game_space_touches.ElementAt(i);

                for (int j = 0; j < old_touches.Count; j++)
                {
                    if (old_touches[j].Id == touch.Id)
                    {
                        if (touch.State == TouchLocationState.Released)
                        {
                            // The sort rectangle is mapped into the same screen space as the touch
                            // position before testing. A tap only raises open_sorting when no
                            // sorting popup is open.
                            if (sort_sprite != null && sort_sprite.visible)
                            {
                                Rect rect = new Rect(sort_rectangle);
                                rect.transform(viewport.draw_transform);
                                if (rect.contains(touch.Position))
                                {
									if (window_sorting == null)
                                    {
                                        open_sorting = true;
                                    }
								}
                            }

							// Tapping an actor's equip slot compares that actor only in equip mode
							// and when no tracking, actor or sorting popup is visible. Slot o of
							// the quickslot corresponds to battle actor o.
							if (scene_map.quickslot_windows[player_index].equip_mode_on)
							{
								if (main_window.window_trackedit == null || !main_window.window_trackedit.visible)
								{
									if (pop_actors_window == null || !pop_actors_window.visible)
									{
										if (window_sorting == null || !window_sorting.visible)
										{
											SpriteSet_QuickSlot quickslot_window = scene_map.quickslot_windows[player_index];
										
												for (int o = 0; o < party.battle_actors.Count; o++)
												{
													Rect rect = quickslot_window.rectangles_equip[o];
													if (rect.contains(touch.Position))
													{
														Game_Actor actor = GameLogic.actors[party.battle_actors[o]];

														begin_compare(actor, category_type);
													}
												}
											
										}
									}
								}
							}

							// The released touch is removed and j is stepped back, so the entry
							// that slid into slot j is not skipped.
							old_touches.Remove(old_touches[j]);
                            j--;

                        }
                        else
                        {
                            
                            // A moved touch replaces its stored copy; an unchanged one is kept as
                            // is.
                            if (old_touches[j].Position != touch.Position)
                            {
                                old_touches.Remove(old_touches[j]);
                                old_touches.Add(touch);
                            }
                        }
                    }
                }

                // A new press is stored, and first_touches is reset to hold only this latest
                // press.
                if (touch.State == TouchLocationState.Pressed)
                {
                    old_touches.Add(touch);
                    first_touches.Clear();
                    first_touches.Add(touch);
                } 
            }
        }

        /// <summary>
        /// Shows the given actor's item for the current category in the left overlay. It returns
        /// that item, or null when this actor is already being compared or has nothing equipped
        /// there. The cycling loops in update_input stop at the first non-null result.
        /// </summary>
        Game_BaseItem begin_compare(Game_Actor actor, int etype_id)
        {
			if (scene_map.quickslot_windows[player_index].actor_equip_compare == actor)
			{
				return null;
			}

			// The lookup uses the category_type field. For kind 0 the actor's battle_weapon, when
			// set, replaces the equipped item.
			Game_BaseItem item = actor.get_equip(category_type);
			if (category_type == 0)
			{
				if (actor.battle_weapon != null)
				{
					item = actor.battle_weapon;
				}
			}

			if (item == null)
			{
				return null;
			}

            Sound.play_ok();

            if (description_window_left == null)
			{
				create_description_left();
			}

			// Recording the actor on the quickslot is what makes a repeat call for the same actor
			// return null.
			scene_map.quickslot_windows[player_index].actor_equip_compare = actor;
			compare_actor_equip_active = true;

			description_window_left.description_panel.setup_equip_compare(item, actor);

			// Both the list and the overlay are left unselected while comparing; B or an outside
			// click restores focus.
			main_window.deactivate();

			description_window_left.deactivate();
			description_window_left.selected = false;
			description_window_left.show();

			scene_map.quickslot_windows[player_index].refresh_cursor_equip_mode();
			return item;
		}
        
		/// <summary>
		/// Opens the popup asking which actor gets the generated item, sized to its option texts
		/// and centred on the main window's right edge. Any previous popup is disposed first.
		/// </summary>
		public bool setup_window_actor_choice()
		{
			List<string> options;
			Dictionary<int, List<Game_Actor>> actor_list;
			List<bool> texts_enabled;
			bool target_mode = false;

			// Builds the option texts, each option's actor group and its enabled flag for
			// equipping the generated item, with the first battle actor as reference.
			Window_Command_ActorChoice.equip_target_actors_string(player_index, main_window.generated_game_baseitem, GameLogic.actors[party.battle_actors[0]], out options, out actor_list, out texts_enabled);

			int pop_actors_width = 256;

			for (int i=0;i<options.Count;i++)
			{
                options[i] = main_window.convert_escape_characters(options[i]);
			}

			var max_option = string.Join("\n", options);
			// Widens the popup in 48-pixel steps until it covers the widest option line. Example:
			// a widest line of 300 grows 256 to 304. That width goes to the constructor, and the
			// next line then sets the final width.
			for (int measure_max_x = main_window.measure_text_ex(max_option).max_x; measure_max_x > pop_actors_width; pop_actors_width += 48)
			{

			}

			if (pop_actors_window != null)
			{
				pop_actors_window.dispose();
			}
			pop_actors_window = new Window_Command_ActorChoice(player_index, false, main_window.generated_game_baseitem, 1, options, actor_list, texts_enabled, 0, 0, pop_actors_width);
            pop_actors_window.width= pop_actors_window.width_with_measure_text(options,40, 256);
			pop_actors_window.viewport = viewport;
			pop_actors_window.z = viewport.z+1;
			pop_actors_window.target_mode = target_mode;
			pop_actors_window.set_handler(":ok", on_actor_option_ok);
			pop_actors_window.set_handler(":cancel", on_select_actor_cancel);
			// The popup's horizontal centre sits 2 pixels past the main window's right edge, and
			// it is vertically centred on the window.
			pop_actors_window.SetXY(main_window.x + main_window.width + 2 - pop_actors_window.width/2,
				main_window.y + main_window.height/2 - pop_actors_window.height/2);

			// Preselects the entry whose actor group contains the list's current actor; a negative
			// result (no such entry) falls back to the first entry.
			pop_actors_window.index = Math.Max(actor_list.FindIndex(x => x.Value != null && x.Value.Contains(main_window.actor)),0);

			pop_actors_window.show();
			pop_actors_window.activate(true);

			WindowManager.Select(player_index, pop_actors_window);
			return true;
		}

		/// <summary>
		/// Also the shared teardown after a successful choice. The popup is disposed, both windows
		/// are reactivated, and the list is refreshed and reset to its first row.
		/// </summary>
		void on_select_actor_cancel()
		{
			pop_actors_window.dispose();
			pop_actors_window = null;

            description_window.activate(true);

            main_window.activate(true);
			WindowManager.Select(player_index, main_window);
            main_window.refresh();
            main_window.select(0);
		}

		void on_actor_option_ok()
		{
			KeyValuePair<int, List<Game_Actor>> pair = pop_actors_window.target_list.ElementAt(pop_actors_window.index);
			// An entry without actors or marked disabled buzzes and keeps the popup active instead
			// of crafting.
			if (pair.Value==null ||!pop_actors_window.enabled_list.ElementAt(pop_actors_window.index))
			{
				Sound.play_buzzer();
				pop_actors_window.activate(true);
				return;
			}
            Sound.play_ok();

			// Crafts for the chosen actor, then reuses the cancel path to close the popup and
			// restore focus.
			main_window.craft(pop_actors_window.actor);
            on_select_actor_cancel();
        }

		/// <summary>
		/// Called every frame. When the list has created a tracking editor that is not yet open, it
		/// is configured once: put over the list's right half, given both handlers and given focus.
		/// </summary>
		void update_pos_trackwindow()
		{
			if (main_window.window_trackedit != null)
			{
				if (!main_window.window_trackedit.is_open)
				{
					main_window.window_trackedit.openness = 255;
					main_window.window_trackedit.viewport = (main_window.viewport);
					main_window.window_trackedit.z = main_window.z + 2;
					main_window.window_trackedit.x = (main_window.x + main_window.width/2);
					main_window.window_trackedit.y = (main_window.y + main_window.height / 2 - main_window.window_trackedit.height/2);
					// OK and cancel share one handler, so both save the edits unless the line
					// limit is exceeded.
					main_window.window_trackedit.set_handler(":ok", on_tracking_ok_cancel);
					main_window.window_trackedit.set_handler(":cancel", on_tracking_ok_cancel);
					main_window.window_trackedit.activate(true);
					main_window.deactivate();

					description_window.deactivate();
				}

			}

		}

		/// <summary>
		/// Same one-time setup as the tracking editor, for the popup that sends a tracking request
		/// to another player; it is drawn one layer above the list.
		/// </summary>
		void update_pos_requestplayerwindow()
		{
			if (main_window.window_player_request != null)
			{
				if (!main_window.window_player_request.is_open)
				{
					main_window.window_player_request.openness = 255;
					
					main_window.window_player_request.viewport = (main_window.viewport);
					main_window.window_player_request.z = main_window.z + 1;
					
					main_window.window_player_request.set_handler(":ok", on_request_ok);
					main_window.window_player_request.set_handler(":cancel", on_request_cancel);
					main_window.window_player_request.activate(true);
					main_window.deactivate();

					description_window.deactivate();
				}
			}
		}

        /// <summary>
        /// Disposes the request popup, reactivates every existing window and re-marks the list as
        /// selected.
        /// </summary>
        void on_request_cancel()
        {
            main_window.window_player_request.deactivate();
			main_window.window_player_request.dispose();
			main_window.window_player_request = null;
			foreach (Window window in get_all_windows())
			{
				if (window != null)
				{
					window.active = true;
				}
			}

			main_window.selected = true;
		}

		/// <summary>
		/// Adds the current item to the chosen player's tracked list, put first. Entries without
		/// players or marked disabled buzz instead.
		/// </summary>
		void on_request_ok()
		{
			KeyValuePair<int, List<Game_Player>> pair = main_window.window_player_request.target_list.ElementAt(main_window.window_player_request.index);
			if (pair.Value == null || !main_window.window_player_request.enabled_list.ElementAt(main_window.window_player_request.index))
			{
				Sound.play_buzzer();
				main_window.window_player_request.activate(true);
				return;
            }
            
            // Only the first player of the chosen entry receives the request.
            Game_Player first_player = pair.Value.FirstOrDefault();
            if (first_player.tracked_Items==null)
            {
                first_player.tracked_Items = new List<Game_Player.Tracked_item>();
            }

			int input = InputManager.player_to_input_index[player_index];
            // With ingredients chosen, the tracked item is the simulated crafting result. The
            // ingredient ids are passed to implementCrafting in reverse of their stored order.
            if (main_window.all_ingredients!=null && main_window.all_ingredients.Length>0)
            {
				int[] ingredients = main_window.all_ingredients.Reverse().ToArray();
				Game_BaseItem new_simulated_item = GameLogic.implementCrafting(main_window.window_player_request.activation_item.@object, ingredients);
				// A failed simulation or a missing activation item throws with the player and
				// category in the message.
				if (new_simulated_item == null)
				{
					throw new Exception(string.Format("player_index is {0}, category {1}",player_index,main_window.item_command.category_description));
				}

                first_player.put_item_to_track_first(new_simulated_item, input, 1);
			}
            else
            {
				if (main_window.window_player_request.activation_item == null)
				{
                    throw new Exception(string.Format("player_index is {0}, category {1}", player_index, main_window.item_command.category_description));
				}
                first_player.put_item_to_track_first(main_window.window_player_request.activation_item, input, 1);
			}
            
            // Flags the target player's tracking as changed so their tracker refreshes.
            GameLogic.temp.player_tracking_change(first_player.player_index, true);
            GameLogic.temp.someone_add_remove_item_tracked = true;

            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble10);
            
            on_request_cancel();
		}

        /// <summary>
        /// Keeps the left overlay and effect hints in step with the selected control, acting only
        /// when a description panel is selected and the selection differs from last_control.
        /// </summary>
        void update_description_left()
        {
            if (description_window_left == null || (!description_window.selected && !description_window_left.selected))
                return;

            if (last_control == Control.selected_control(player_index))
                return;
            
            if (main_window == null)
                return;

            last_control = Control.selected_control(player_index);

            // A selection in the right panel fills the overlay with that control's tag, or hides
            // the overlay when the tag is null. Unselectable controls leave it unchanged.
            if (last_control?.window != description_window_left)
            {
                if (last_control?.window == description_window)
                {

                    if (last_control != null && last_control.selectable)
                    {
                        description_window_left.selected_item = last_control?.tag;
                        if (description_window_left.selected_item != null)
                        {
                            description_window_left.show();
                            description_window_left.activate(false);
                            description_window_left.update();
                        }
                        else
                        {
                            description_window_left.hide();
                        }
                    }
                }
            }else
            {
                // A selection inside the visible overlay replaces the effect hints with a
                // description of its tag. Tags of other types leave the previous hints disposed
                // and none shown.
                if (last_control != null && description_window_left.visible)
                {
                    if (last_control.tag != null)
                    {
                        if (effect_sprites != null)
                        {
                            foreach (Sprite sprite in effect_sprites)
                            {
                                if (sprite != null)
                                {
                                    sprite.dispose();
                                }
                            }
                            effect_sprites.Clear();
                        }

                        object tag = last_control.tag;

                        PELRILOR.Rpg.State state = null;
                        if (tag is PELRILOR.Rpg.State)
                        {
                            state = (PELRILOR.Rpg.State)tag;
						}
                        else if (tag is PELRILOR.Rpg.UsableItem.Effect)
                        {
                            // An effect is described through the state its data_id indexes in
                            // DataBase.states.
                            PELRILOR.Rpg.UsableItem.Effect effect = (PELRILOR.Rpg.UsableItem.Effect)tag;
                            int eff_state_id = effect.data_id;
                            state = DataBase.states[eff_state_id];
                        }

                        if (state != null)
                        {
							// The state's description lines are joined with ". " into one text,
							// which is then split over several hint lines.
							string complete_Str = string.Join(". ", state.ToStringDescription());

							effect_sprites = create_hint_sprites_on_more_lines(complete_Str, overlap_hints);

                            if (hint_sprite_mode != null)
                                hint_sprite_mode.visible = false;

							// Returning here skips nothing further; the mode hint is hidden so it
							// does not overlap the effect text.
							return;
						}

                        else if (tag is Term cp)
                        {
							effect_sprites = create_hint_sprites_on_more_lines(cp.name, overlap_hints);

                            if (hint_sprite_mode != null)
                                hint_sprite_mode.visible = false;
                            return;

						}
                        else if( tag is BaseItem bi)
                        {

							effect_sprites = create_hint_sprites_on_more_lines(bi.gameplay_name, overlap_hints);

                            if (hint_sprite_mode != null)
                                hint_sprite_mode.visible = false;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Per-frame hint and sprite refresh. It throws if either main window is missing.
        /// </summary>
        void update_sprites()
        {
            if(main_window == null)
			{
				throw new System.Exception("main window was null");
			}
            if (description_window == null)
            {
				throw new System.Exception("description window was null");
			}
            // Ingredient phases and later turn on the quickslot's equip mode for equipment
            // categories.
            if (main_window.phase >= Crafting_Phase.Select_Primary_Ingredient)
            {
                update_equip_sprites();
            }

           // Button hints are refreshed only when this player should see them. Category selection
           // hides the recipe-level hints.
           if(InputManager.should_show_button_hints(player_index))
            {
                if (main_window.phase >= Crafting_Phase.Select_Primary_Ingredient)
                {
                    update_sprites_select_recipe();
                }
                else
                {
                    update_catergory_select_hints();
                }

                update_description_windows();
			}

            // A multi-crafting feedback request is shown once and then cleared.
            if(main_window.show_feedback_multicrafting)
            {
                show_feedback(Vocab.get("hint_multicrafting"));
                main_window.show_feedback_multicrafting = false;
			}


            update_effect_sprites();
        }








		/// <summary>
		/// Hides the hints that only apply after a category is chosen.
		/// </summary>
		void update_catergory_select_hints()
		{
			if (hint_sprite_ctrl != null)
			{
				hint_sprite_ctrl.visible = false;
			}

			if (hint_sprite_inspect != null)
			{
				hint_sprite_inspect.visible = false;
			}

			if (hint_sprite_sort != null)
			{
				hint_sprite_sort.visible = false;
			}

		}
        void update_description_windows()
        {
            // The inspect hint hides when the overlay holds the selection, when the right panel
            // has nothing selectable, or when the panel is selected but the overlay has nothing
            // selectable.
            if ((description_window_left != null && description_window_left.selected)||!description_window.any_selectable()|| (description_window_left != null && !description_window_left.any_selectable() && description_window.selected))
            {
                if (hint_sprite_inspect != null)
                {
                    hint_sprite_inspect.visible = false;
                }
            }
			if (main_window.feedback_sprite != null && hint_sprite_mode != null)
			{
				hint_sprite_mode.visible = false;
			}
		}

        /// <summary>
        /// Effect hints are removed once the selected control is no longer in the left overlay.
        /// </summary>
        void update_effect_sprites()
        {
            if (effect_sprites != null)
            {
                if (last_control == null || last_control.window != description_window_left)
                {
                    foreach (Sprite sprite in effect_sprites)
                    {
                        if (sprite != null)
                        {
                            sprite.dispose();
                        }
                    }

                    effect_sprites.Clear();
                }
            }
        }

        /// <summary>
        /// Decides which recipe-phase hints show. Those needing CTRL combinations appear only while
        /// CTRL is held, and a CTRL prompt replaces them otherwise. Each sprite is created on first
        /// need. Nothing changes while the base class's hint_sprite is visible.
        /// </summary>
        void update_sprites_select_recipe()
        {
            if (main_window == null)
            {
                return;
            }

            if (hint_sprite != null)
            {
                if (hint_sprite.visible)
                {
                    return;
                }
            }

			{
				CraftingCategory cat = main_window.GetCategory();

				bool compare_mode = false;
				if (cat != null)
				{
					// Compare mode applies to category kinds 0 through 3.
					compare_mode = cat.kind >= 0 && cat.kind < 4;
				}

				// The mode hint needs extra inventories, no effect hints and no feedback, and only
				// before the ingredient phases.
				bool hint_show_mode_active = (party!=null && party.additional_inventories!=null && party.additional_inventories.Length>0) && (effect_sprites == null || effect_sprites.Count <= 0) && main_window.feedback_sprite==null;
				hint_show_mode_active = hint_show_mode_active && main_window.phase < Crafting_Phase.Select_Primary_Ingredient;
				bool draw_compare_hint_or_mode = compare_mode || hint_show_mode_active;
				// collect_mode_active means CTRL is not held and some CTRL combination applies, so
				// the CTRL prompt shows in place of the combinations.
				bool collect_mode_active = !InputManager.press(player_index, Input.Command.CTRL) && draw_compare_hint_or_mode;

                int items_count = main_window.num_element();

                if (hint_sprite == null)
                {
					if (hint_sprite_ctrl == null || !hint_sprite_ctrl.visible)
					{
						if (hint_sprite_ctrl == null)
						{
							string combo_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.CTRL);
							string temp_string = combo_Str + "...";
							int mode_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;
							hint_sprite_ctrl = create_hint_sprite(temp_string, null, mode_width, false, main_window.x, 24);
						}
                    }
                }
				
                if (hint_sprite_ctrl != null)
                    hint_sprite_ctrl.visible = collect_mode_active;

				if (hint_show_mode_active)
				{
					if (hint_sprite == null)
					{
						if (hint_sprite_mode == null || !hint_sprite_mode.visible)
						{
							if (hint_sprite_mode == null)
							{
								string combo_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.CTRL);

								string key_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.X);

								string inner_counter = string.Format(DataBase.system.terms.commands["Crafting.ModeAdvise"].name);
								string temp_string = combo_Str + "+" + key_Str + inner_counter;
								int mode_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;

								hint_sprite_mode = create_hint_sprite(temp_string, null, mode_width, false, main_window.x + main_window.width, 24);
								// Right-aligned to the layer's bounds.
								hint_sprite_mode.x = bounds.x + bounds.width - hint_sprite_mode.width;
							}

						}
					}
					// Visible only while CTRL is held, the reverse of the CTRL prompt.
					if (hint_sprite_mode != null)
						hint_sprite_mode.visible = !collect_mode_active;
				}

				if (compare_mode)
                {
                    if (hint_sprite == null)
                    {
                        if (hint_sprite_compare == null || !hint_sprite_compare.visible)
                        {
                            if (hint_sprite_compare == null)
                            {
                                string combo_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.CTRL);
                                string key_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.Y);
                                string temp_string = combo_Str + "+" + key_Str + string.Format(DataBase.system.terms.commands["Crafting.ModeCompare"].name);
                                int compare_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;
                                hint_sprite_compare = create_hint_sprite(temp_string, null, compare_width, false, main_window.x + main_window.width, 24);
                                // Left-aligned to the main window, where the CTRL prompt also
                                // sits.
                                hint_sprite_compare.x = main_window.x;
                            }
                        }
                    }

                    if (hint_sprite_compare != null)
                        hint_sprite_compare.visible = !collect_mode_active;
                }

                // The sort hint is offered once the list exceeds one screen (more than 10 rows, or
                // more than 5 with big buttons) or a sorting mode beyond MODECATEGORY is active.
                if ((items_count > 10 && !main_window.big_buttons)
                    || (items_count > 5 && main_window.big_buttons)
                    || main_window.sorting_mode_recipes> sorting_type.MODECATEGORY)
                {
                    if (hint_sprite == null)
                    {
                        if (hint_sprite_sort == null || !hint_sprite_sort.visible)
                        {
                            if (hint_sprite_sort == null)
                            {
                                string key_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.X);
                                string temp_string = key_Str + " " + string.Format(DataBase.system.terms.commands["Crafting.SortingAdvise"].name);
                                int sorting_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;
                                hint_sprite_sort = create_hint_sprite(temp_string, null, sorting_width, false, main_window.x +main_window.width-sorting_width/2, 24);
							}
                        }
                    }

                    // Sorting needs no CTRL, so its hint shows when no CTRL combination applies or
                    // while CTRL is released.
                    if (hint_sprite_sort != null)
                        hint_sprite_sort.visible = collect_mode_active || !draw_compare_hint_or_mode;
                }

                if ((description_window != null && description_window.any_selectable())||(description_window_left != null && description_window_left.any_selectable()))
                {
                    if (hint_sprite == null)
                    {
                        if (hint_sprite_inspect == null || !hint_sprite_inspect.visible)
                        {
                            if (hint_sprite_inspect == null)
                            {
                                string key_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.Y);
                                string temp_string = key_Str + " " + string.Format(DataBase.system.terms.commands["Crafting.InspectAdvise"].name);
                                int advise_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;
                                hint_sprite_inspect = create_hint_sprite(temp_string, null, advise_width, false, description_window.x + description_window.width / 2, 24);
							}
							// Right-aligned to the bounds each time it is shown after being
							// hidden.
							hint_sprite_inspect.x = bounds.x + bounds.width - hint_sprite_inspect.width;
						}
                    }

                    if (hint_sprite_inspect != null)
                    hint_sprite_inspect.visible = collect_mode_active || !draw_compare_hint_or_mode;
                }

 				if (main_window.phase == Crafting_Phase.Create)
                {
                    if (hint_sprite==null)
                    {
                        if (hint_sprite_continue_craft == null || !hint_sprite_continue_craft.visible)
                        {
                            if (hint_sprite_continue_craft == null)
                            {
                                string shift_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.SHIFT);
                                string combo_Str = GameTextHelper.convert_hotkey(player_index, Input.Command.C);
                                string temp_string = shift_Str + " + " + combo_Str + " "+string.Format(DataBase.system.terms.commands["Crafting.CraftingAdvise"].name);
                                int continue_craft_width = main_window.measure_text_ex(main_window.convert_escape_characters(temp_string)).max_x;
                                hint_sprite_continue_craft = create_hint_sprite(temp_string, null, continue_craft_width, false, main_window.x, 24);
                            }

                            if (hint_sprite_continue_craft != null)
                            {
								// Placed 6 pixels right of the CTRL prompt, or at the window's
								// left edge when that prompt is hidden.
								hint_sprite_continue_craft.x = hint_sprite_ctrl.right + 6;

                                if (!hint_sprite_ctrl.visible)
                                {
									hint_sprite_continue_craft.x = main_window.x;
								}
							}
						}
                    }

                    // Hidden while CTRL is held, so it does not overlap the CTRL combinations.
                    if (hint_sprite_continue_craft != null)
                        hint_sprite_continue_craft.visible = !InputManager.press(player_index, Input.Command.CTRL);

					if (hint_sprite_mode != null)
						hint_sprite_mode.visible = false;
                }
                else
                {
                    if (hint_sprite_continue_craft != null)
                        hint_sprite_continue_craft.visible = false;
                }

				// With few rows (under 5 with big buttons, under 10 otherwise) and a sorting mode
				// below MODECATEGORY, sorting is not worth suggesting. An open overlay also hides
				// the hint.
				bool big_button_condition = main_window.big_buttons ? items_count < 5 && main_window.sorting_mode_recipes < sorting_type.MODECATEGORY : items_count < 10 && main_window.sorting_mode_recipes < sorting_type.MODECATEGORY;
                if (big_button_condition || (description_window_left != null && description_window_left.visible))
                {
                    if (hint_sprite_sort != null)
                        hint_sprite_sort.visible = false;
                }
                if (description_window_left != null && description_window_left.visible && hint_sprite_continue_craft != null)
                    hint_sprite_continue_craft.visible = false;
            }
        }


        /// <summary>
        /// For category kinds 0 through 4, shows the category on the quickslot and turns on equip
        /// mode. The quickslot refresh is flagged only on the frame equip mode switches on.
        /// </summary>
        void update_equip_sprites()
		{
			category_type = main_window.GetCategory().kind;
			if (category_type >= 0 && category_type < 5)
			{
				scene_map.quickslot_windows[player_index].crafting_category_sprite = category_type;
				if (scene_map.quickslot_windows[player_index].equip_mode_on == false)
				{
					scene_map.quickslot_windows[player_index].equip_mode_on = true;
					GameLogic.temp.quick_window_needs_refresh[player_index] = true;
				}


			}
		}

		/// <summary>
		/// True whenever main_window exists, or when a description panel is both active and
		/// selected.
		/// </summary>
		protected override bool there_is_active_window
		{
			get
			{
				Window_DB_Base active_window = new Window_DB_Base[] { description_window, description_window_left }.FirstOrDefault(x => x != null && x.active && x.selected);
				return active_window != null || main_window!=null;
			}
		}

        /// <summary>
        /// Extra touch-accepting areas: the tracking editor's arrow strip, from the first arrow's
        /// left edge to the second arrow's right edge, and the sort button while no sorting popup
        /// is open.
        /// </summary>
        protected override List<Rectangle> other_rectangles_scene
        {
            get
            {
                List<Rectangle> _rectangles = new List<Rectangle>();

                if (main_window.window_trackedit != null && main_window.window_trackedit.arrows_visible && main_window.window_trackedit.visible)
				{
					_rectangles.Add(new Rectangle(main_window.window_trackedit.arrows[0].x, main_window.window_trackedit.arrows[0].y, main_window.window_trackedit.arrows[1].right - main_window.window_trackedit.arrows[0].x, main_window.window_trackedit.arrows[0].height));
				}


                if (sort_sprite != null && sort_sprite.visible)
                {
                    if (window_sorting == null)
                    {
                        _rectangles.Add(sort_rectangle);
                    }
                }		    
			    return _rectangles;
            }
        }

		/// <summary>
		/// The area counted as inside the layer for touches. It is empty during comparison;
		/// otherwise it is the visible tracking editor, the open sorting popup, or the list and
		/// panel together including the gap.
		/// </summary>
		protected override Rectangle rectangle_scene
		{
			get
			{
                if (compare_actor_equip_active)
                {
                    return Rectangle.Empty;
                }

                if (main_window.window_trackedit != null && main_window.window_trackedit.visible)
				{
					return new Rectangle(main_window.window_trackedit.x, main_window.window_trackedit.y, main_window.window_trackedit.width, main_window.window_trackedit.height);
				}

				if (window_sorting != null)
				{
					return new Rectangle(window_sorting.x, window_sorting.y, window_sorting.width, window_sorting.height);
				}

				return new Rectangle(main_window.x, main_window.y, main_window.width + window_spacing + description_window.width, main_window.height);
			}
		}

		/// <summary>
		/// When the overlay is selected and moving right does not change the selection, focus jumps
		/// across to the right panel. If the jump does not land on a panel control, the panel is
		/// tabbed into.
		/// </summary>
		protected override void right_pressed(bool wrap)
        {
            Control last_selected_control = Control.selected_control(player_index);

            if (description_window_left!=null && description_window_left.selected)
            {
                base.right_pressed(wrap);

                if (last_selected_control == Control.selected_control(player_index))
				{
					Sound.play_system_sound(SystemSound.OK);
					WindowManager.Select(player_index, description_window);

					if (Control.selected_control(player_index)?.window != description_window)
					{
						description_window.tab_pressed(false);
					}

					description_window_left.show();
				}
			}
            else
            {
				base.right_pressed(wrap);
			}
		}

        
        /// <summary>
        /// Per-frame input dispatch. CTRL combinations come first; without CTRL the branches run in
        /// priority order (L/R compare cycling, Y inspect, START close, B cancel, then craft and
        /// sort), and each handled action returns.
        /// </summary>
        void update_input()
		{
            if (InputManager.press(player_index, Input.Command.CTRL))
            {
                if (InputManager.trigger(player_index, Input.Command.Y))
                {
                    if (scene_map.quickslot_windows[player_index].equip_mode_on)
                    {
                        if (main_window.window_trackedit == null || !main_window.window_trackedit.visible)
                        {
                            if (pop_actors_window == null || !pop_actors_window.visible)
                            {
                                if (window_sorting == null || !window_sorting.visible)
                                {
                                    // CTRL+Y cycles forward through battle actors from the one
                                    // currently compared, or from the first actor when none is. It
                                    // stops at the first actor with an item to compare.
                                    int current_battle_actor_index = -1;
                                    if (scene_map.quickslot_windows[player_index].actor_equip_compare!=null)
                                    {
                                        current_battle_actor_index = party.battle_actors.FindIndex(scene_map.quickslot_windows[player_index].actor_equip_compare.actor_id);
                                    }

                                    // initial marks where the walk ends. With 3 actors and actor 1
                                    // compared, it tries 2, 0, then 1, which returns null and ends
                                    // the loop. With none compared, initial is 2 and it tries 0,
                                    // 1, 2.
                                    int initial = current_battle_actor_index < 0 ? party.battle_actors.Count - 1 : current_battle_actor_index;

                                    // 循环直到所有角色都检查
                                    while (current_battle_actor_index <= party.battle_actors.Count)
                                    {
                                        // 如果是最后一个角色，回到第一个角色
                                        if (current_battle_actor_index == party.battle_actors.Count - 1)
                                        {
                                            current_battle_actor_index = 0;
                                        }
                                        else
                                        {
                                            current_battle_actor_index++;
                                        }

                                        int actor_id = party.battle_actors[current_battle_actor_index];
                                        Game_Actor actor = GameLogic.actors[actor_id];

                                        Game_BaseItem result = begin_compare(actor, category_type);
                                        if (result != null)
                                        {
                                            break;
                                        }

                                        if (current_battle_actor_index == initial)
                                        {
                                            break;
                                        }
                                    }

                                    // A buzzer means no actor had a comparable item, or comparison
                                    // was not active by the end.
                                    if (!compare_actor_equip_active)
                                    {
                                        Sound.play_buzzer();
                                    }

                                }
                            }
                        }
                    }
                }

                // CTRL+X switches the crafting mode. The feedback uses the term
                // Inventory.CraftingMode followed by the mode number, or the bare number when that
                // term is missing.
                if (InputManager.trigger(player_index, Input.Command.X))
                {
					Sound.play_system_sound(SystemSound.OK);

                    int crafting_mode = main_window.change_crafting_mode_pressed();
                    Term mode_term;
                    DataBase.system.terms.commands.TryGet("Inventory.CraftingMode" + crafting_mode.ToString(), out mode_term);
                    string mode_name = mode_term == null ? crafting_mode.ToString() : mode_term.name;
                    show_feedback(string.Format(DataBase.system.terms.commands["Inventory.CraftingFormat"].name, mode_name));
                    return;
				}
            }
            else
            {
                // L steps backward through battle actors from the compared one, wrapping to the
                // last. Example: with 4 actors and actor 0 compared it tries 3, 2, 1 and stops at
                // the first with an item.
                if (InputManager.trigger(player_index, Input.Command.L) && compare_actor_equip_active)
                {
                    int current_index = scene_map.quickslot_windows[player_index].actor_equip_compare.battle_index;
                    int next_index = current_index - 1;
                    if (next_index < 0)
                    {
                        next_index = party.battle_actors.Count - 1;
                    }

                    while (next_index != current_index)
                    {
                        Game_Actor actor = GameLogic.actors[party.battle_actors[next_index]];
                        if (begin_compare(actor, category_type) != null)
                        {
                            break;
                        }

                        next_index--;
                        if (next_index < 0)
                        {
                            next_index = party.battle_actors.Count - 1;
                        }
                    }
                }

                // R does the same forward, wrapping to 0, and returns even if no actor qualified.
                if (InputManager.trigger(player_index, Input.Command.R) && compare_actor_equip_active)
                {
                    int current_index = scene_map.quickslot_windows[player_index].actor_equip_compare.battle_index;
                    int next_index = current_index + 1;
                    if (next_index >= party.battle_actors.Count)
                    {
                        next_index = 0;
                    }

                    while (next_index != current_index)
                    {
                        Game_Actor actor = GameLogic.actors[party.battle_actors[next_index]];
                        if (begin_compare(actor, category_type) != null)
                        {
                            break;
                        }

                        next_index++;
                        if (next_index >= party.battle_actors.Count)
                        {
                            next_index = 0;
                        }
                    }
                    return;
                }
                else if (!InputManager.press(player_index, Input.Command.SHIFT) && InputManager.trigger(player_index, Input.Command.Y))
                {
                    if ((main_window.window_trackedit == null || !main_window.window_trackedit.is_open)
                        && (window_sorting == null || !window_sorting.is_open)
                        && (pop_actors_window == null || !pop_actors_window.is_open))
                    {
                        // Y without SHIFT moves the focus into the overlay when the list is not
                        // selected and the overlay has selectable controls. It tabs in when
                        // selection does not land there.
                        if (!main_window.selected && description_window_left != null && description_window_left.any_selectable())
                        {
                            if (!description_window_left.selected)
                            {
                                Sound.play_system_sound(SystemSound.OK);
                            }

                            WindowManager.Select(player_index, description_window_left);

                            if (Control.selected_control(player_index)?.window != description_window_left)
                            {
                                description_window_left.tab_pressed(false);
                                return;
                            }
                        }
                        else if (main_window.phase != Crafting_Phase.Select_Category && (description_window_left == null || !description_window_left.visible)
                            && description_window.any_selectable() && (!main_window.item_command.item.has_tag(20) || !description_window.selected))
                        {
                            // Otherwise, outside category selection with no overlay shown, Y moves
                            // the focus into the right panel. This is skipped when the item has
                            // tag 20 and the panel is already selected.
                            Sound.play_system_sound(SystemSound.OK);
                            WindowManager.Select(player_index, description_window);

                            if (Control.selected_control(player_index)?.window != description_window)
                            {
                                description_window.tab_pressed(false);
                            }

                            description_window_left.show();
                            return;
                        }
                    }
                }
				else if (InputManager.trigger(player_index, Input.Command.START))
                {
                    // START cancels an open tracking editor or sorting popup first; only with
                    // neither open does it close the layer.
                    Sound.play(SystemSound.Cancel);
                    if (main_window.window_trackedit != null)
                    {
                        on_tracking_cancel();
                        return;
                    }else if (window_sorting != null)
                    {
                        on_sorting_cancel();
                        return;
                    }
                    begin_close(from_inventory);
                    return;
				}
				else if (InputManager.trigger(player_index, Input.Command.B) || InputManager.clicked_outside_window)
                {
                    // B or a tap outside unwinds one level at a time. The order is comparison,
                    // sorting popup, tracking editor, player request, then the list's own state.
                    // Each level clears the outside-click flag and returns.
                    if (compare_actor_equip_active)
                    {
                        compare_actor_equip_active = false;
                        scene_map.quickslot_windows[player_index].actor_equip_compare = null;

                        WindowManager.Select(player_index, description_window);
                        Control selected_now = Control.selected_control(player_index);

                        description_window_left?.hide();
                        main_window.activate(true);
                        InputManager.clicked_outside_window = false;
                        Sound.play_cancel();
                        return;
                    }

					if (window_sorting != null && window_sorting.visible)
					{
						on_sorting_cancel();
                        InputManager.clicked_outside_window = false;
						return;
					}

					if (main_window.window_trackedit != null && main_window.window_trackedit.visible)
					{
						main_window.window_trackedit.process_cancel_from_scene();
                        InputManager.clicked_outside_window = false;
                        return;
					}

                    if (main_window.window_player_request != null && main_window.window_player_request.visible)
                    {
                        on_request_cancel();
                        InputManager.clicked_outside_window = false;
                        return;
                    }

                    InputManager.clicked_outside_window = false;

                    // Backing out resets the sort mode for the current phase: ingredient and
                    // normal phases return to the default, and recipe selection to not set.
                    if (main_window.phase == Crafting_Phase.Select_Primary_Ingredient || main_window.phase == Crafting_Phase.Select_Secondary_Ingredient || main_window.phase == Crafting_Phase.Normal)
                    {
                        main_window.sorting_mode_primary_ing= sorting_type.MODEDEFAULT;
                    }
                    else
                        if (main_window.phase == Crafting_Phase.Select_Recipe)
                    {
                        main_window.sorting_mode_recipes = sorting_type.NOTSET;
					}

					Sound.play(SystemSound.Cancel);

					// Equip mode on the quickslot ends when backing out at or before the
					// primary-ingredient phase with no overlay showing.
					if (description_window_left==null || !description_window_left.visible)
                    {
                        if (main_window.phase <= Crafting_Phase.Select_Primary_Ingredient  && scene_map.quickslot_windows[player_index].equip_mode_on)
                        {
                            scene_map.quickslot_windows[player_index].equip_mode_on = false;
                            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
                        }
                    }

                    if (description_window_left != null && description_window_left.selected)//has to be before
                    {
                        WindowManager.Select(player_index, description_window);

                        if (Control.selected_control(player_index)?.window != description_window)
                        {
                            description_window.tab_pressed(false);
						}
                    }
                    else if (!main_window.selected)
                    {
                        // From a panel back to the list: the actor popup is cancelled if open,
                        // otherwise the overlay is hidden and last_control cleared. The list then
                        // regains focus and effect hints are disposed.
                        if (pop_actors_window != null)
                        {
                            on_select_actor_cancel();
						}else
                        {
							description_window_left?.hide();
							last_control = null;
						}
                        main_window.activate(true);
                        WindowManager.Select(player_index, main_window);

                        if (effect_sprites != null)
                        {
                            foreach (Sprite sprite in effect_sprites)
                            {
                                sprite.dispose();
                            }

                            effect_sprites.Clear();
                        }
                    }else
                    {
                        if (window_sorting != null && window_sorting.visible)
						{
							on_sorting_cancel();
							return;
						}

                        // With the list selected, backing out of category selection closes the
                        // layer; in later phases the list steps back itself.
                        if (main_window.phase == Crafting_Phase.Select_Category)
                        {
                            begin_close(from_inventory);
                        }
                        else
                        {
                            main_window.cancel_pressed();
                        }
                    }
                }
				else
				{
					// Holding SHIFT, or a touch craft request, repeats crafting with a shrinking
					// pause. delay counts frames down, and each craft sets it to max_delay after
					// lowering that by one, never below 2.
					if (main_window.phase == Crafting_Phase.Create)
                    {
                        if (InputManager.press(player_index, Input.Command.SHIFT) || main_window.clicked_on_craft)
                        {
                            if (pop_actors_window == null)
                            {
                                if (delay > 0)
                                {
                                    delay --;
                                }else if(InputManager.press(player_index, Input.Command.C) || main_window.clicked_on_craft)
                                {
                                    if (description_window_left == null || !description_window_left.visible)
                                    {
                                        main_window.accept_pressed();
                                    }
                                    // Example: from 16 the pauses become 15, 14, 13 and so on down
                                    // to 2 while C stays held. Releasing C while keeping SHIFT
                                    // sets max_delay back to 16.
                                    max_delay = Math.Max(max_delay - 1, 2);

                                    if (max_delay == 0)
                                        max_delay = 16;

                                    delay = max_delay;
                                }
                                else
                                {
                                    max_delay = 16;
                                }
                                return;
                            }
                        }
                    }

                    // A plain C press crafts or accepts in the list unless the overlay is showing.
                    if (InputManager.trigger(player_index, Input.Command.C))
                    {
                        if (description_window_left == null || !description_window_left.visible)
                        {
                            main_window.accept_pressed();
                        }
                    }
                    else if(InputManager.trigger(player_index, Input.Command.X)||open_sorting)
                    {
                        open_sorting = false;

                        // X or a sort-button tap opens sorting, but not in the Create phase, not
                        // while the overlay shows, and not when a sorting popup already exists.
                        if (main_window.phase != Crafting_Phase.Create && (description_window_left==null || !description_window_left.visible) 
							&& window_sorting==null)
                        {
							Sound.play_ok();

                            IEnumerable<CraftingItemCommand> default_sorted_data = main_window.make_item_list();
							List<Sorting_Mode> options = main_window.create_list_with_sorting_type();
							// Each sorting option is enabled only if it is valid for the unsorted
							// item list.
							List<bool> enabled_window = options.Select(x => main_window.command_valid((sorting_type)x.code, default_sorted_data)).ToList();

							window_sorting = new Window_Choose_Sorting(player_index, 300, options, enabled_window);
							
							// The popup sits over the list's right half and takes focus, so the
							// list and panel are deactivated.
							if (window_sorting != null && window_sorting.is_open)
							{
								window_sorting.openness = 255;
								window_sorting.viewport = (main_window.viewport);
								window_sorting.z = main_window.z+1;
								window_sorting.x = (main_window.x + main_window.width / 2);
								window_sorting.y = (main_window.y + main_window.height / 2 - window_sorting.height / 2);
								window_sorting.set_handler(":ok", on_sorting_ok);
								window_sorting.set_handler(":cancel", on_sorting_cancel);
								window_sorting.activate(true);
								WindowManager.Select(player_index, window_sorting);
								main_window.deactivate();

								description_window.deactivate();
							}

							// Preselects the option matching the current recipe sorting mode,
							// falling back to the first.
							int mode_index = 0;
							for (int i=0;i<options.Count;i++)
                            {
                                if (options[i].code==(int)main_window.sorting_mode_recipes)
                                {
                                    mode_index = i;
                                    break;
                                }
                            }
							window_sorting.select(mode_index);
						}
					}else
					{
						// Any other frame resets the repeat pause, so the next held craft starts
						// slowly again.
						max_delay = 16;
					}
				}
			}
		}



        /// <summary>
        /// Hides every recipe hint before feedback appears. The feedback is always placed at the
        /// main window's x, and posx is not used.
        /// </summary>
        public override void show_feedback(string text, int posx=-1)
        {
			if (hint_sprite_inspect != null)
				hint_sprite_inspect.visible = false;

			if (hint_sprite_continue_craft != null)
				hint_sprite_continue_craft.visible = false;

			if (hint_sprite_sort != null)
				hint_sprite_sort.visible = false;

			if (hint_sprite_mode != null)
				hint_sprite_mode.visible = false;

			if (hint_sprite_compare != null)
				hint_sprite_compare.visible = false;

            base.show_feedback(text, main_window.x);
        }


		/// <summary>
		/// The quick bar is never treated as hidden by this layer.
		/// </summary>
		public override bool quickbar_hidden()
        {
            return false;
        }

		/// <summary>
		/// The track window moves right except with the touch-friendly UI.
		/// </summary>
		public override bool move_track_right()
        {
            if (InputManager.touch_friendly_ui)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Saves the tracking editor's changes and closes it. When the tracked list would exceed
        /// its line limit, it warns, buzzes and keeps the editor open.
        /// </summary>
        void on_tracking_ok_cancel()
        {
            if (Window_TrackEdit.over_max_lines(main_window.window_trackedit.tracked_Items,main_window.window_trackedit.myorders))
            {
                if (hint_sprite_inspect != null)
                    hint_sprite_inspect.visible = false;

                if (hint_sprite_continue_craft != null)
                    hint_sprite_continue_craft.visible = false;

                if (hint_sprite_sort != null)
                    hint_sprite_sort.visible = false;

                if (hint_sprite_mode != null)
                    hint_sprite_mode.visible = false;

                show_hint_text(DataBase.system.terms.vocab["adv_too_many_trackedItems"].name, main_window.x);
                Sound.play_buzzer();
                return;
            }

            // New items are added before requests are applied, the same order terminate uses.
            modify_add_remove_items_from_player_track();

            GameLogic.temp.player_tracking_change(player_index, true);
            GameLogic.temp.someone_add_remove_item_tracked = true;

            Sound.play_ok();
            

            main_window.refresh();
            on_tracking_cancel();
        }

        void modify_add_remove_items_from_player_track()
        {
            if (main_window.window_trackedit != null)
            {
                main_window.window_trackedit.add_new_items_to_tracked_items();
                main_window.window_trackedit.modify_requests_to_tracked_items();
            }
        }

        /// <summary>
        /// Disposes the tracking editor, reactivates every existing window and returns focus to the
        /// list. Input for this player is then put to sleep with a value of 1.
        /// </summary>
        void on_tracking_cancel()
        {
            main_window.window_trackedit.deactivate();
            main_window.window_trackedit.dispose();
            main_window.window_trackedit = null;
            foreach (Window window in get_all_windows())
            {
                if (window != null)
                {
                    window.active = true;
                }
            }

            WindowManager.Select(player_index, main_window);
            InputManager.sleep(player_index, 1);
        }

        /// <summary>
        /// Same teardown and focus return as on_tracking_cancel, for the sorting popup.
        /// </summary>
        void on_sorting_cancel()
        {
            window_sorting.deactivate();
            window_sorting.dispose();
            window_sorting = null;
			foreach (Window window in get_all_windows())
			{
				if (window != null)
				{
					window.active = true;
				}
			}

			WindowManager.Select(player_index, main_window);
            InputManager.sleep(player_index, 1);
		}

		void on_sorting_ok()
		{
			Sound.play_ok();
            Sorting_Mode selected_mode = window_sorting.selected_mode;

             // The chosen sorting mode is applied to the list, and its text, when present, is
             // shown in the sorting feedback.
             main_window.sort_pressed((sorting_type)selected_mode.code);
			string feedback = selected_mode.value;
            if (feedback != null)
            {
                show_feedback(string.Format(DataBase.system.terms.commands["Inventory.SortingFormat"].name, feedback));
            }

            // Sorting resets the list to its first row before the popup closes.
            main_window.select(0);

			on_sorting_cancel();
		}

        /// <summary>
        /// Final cleanup. It saves pending tracking edits, releases the favorite choices and
        /// crafting flags, disposes every sprite and sub-window this layer owns, and restores the
        /// map UI unless returning to the inventory.
        /// </summary>
        internal override void terminate()
        {
			modify_add_remove_items_from_player_track();
            // When the saved list is over its line limit, the first tracked entry is removed.
            if (main_window.window_trackedit !=  null && Window_TrackEdit.over_max_lines(main_window.window_trackedit.tracked_Items, main_window.window_trackedit.myorders))
            {
                main_window.window_trackedit.tracked_Items.RemoveAt(0);
            }

            // Resets this player's crafting favorites to -1.
            Crafting.favorite_actor[player_index] = -1;
            Crafting.favorite_bag[player_index] = -1;
            Crafting.favorite_event[player_index] = -1;
            Crafting.favorite_slot[player_index] = -1;

            Scene_Map map = SceneManager.scene as Scene_Map;
            if (map != null)
            {
                map.repos_track_window(player_index, false);
            }

			// Ends the quickslot's equip and crafting modes that update_equip_sprites and the
			// constructor switched on.
			scene_map.quickslot_windows[player_index].equip_mode_on=false;
			scene_map.quickslot_windows[player_index].crafting_activate = false;

            // The base layer terminates before this layer's own sprites and overlay are disposed.
            base.terminate();

            if (sort_sprite != null)
            {
                sort_sprite.dispose();
                sort_sprite = null;
            }

            if (hint_sprite_inspect != null)
            {
                hint_sprite_inspect.dispose();
                hint_sprite_inspect = null;
            }
            
            if (hint_sprite_mode!=null)
            {
                hint_sprite_mode.dispose();
                hint_sprite_mode = null;
            }

            if (hint_sprite_sort != null)
            {
                hint_sprite_sort.dispose();
                hint_sprite_sort = null;
            }

            if (hint_sprite_continue_craft != null)
            {
                hint_sprite_continue_craft.dispose();
                hint_sprite_continue_craft = null;
            }
            
            if (hint_sprite_ctrl != null)
            {
                hint_sprite_ctrl.dispose();
                hint_sprite_ctrl = null;
            }

            if (hint_sprite_compare != null)
            {
                hint_sprite_compare.dispose();
                hint_sprite_compare = null;
            }

            if (effect_sprites!=null)
            {
                foreach (Sprite sprite in effect_sprites)
                {
                    sprite.dispose();
                }

                effect_sprites.Clear();
            }
            

            if (description_window_left != null)
            {
                description_window_left.dispose();
                description_window_left = null;
            }

            // Map UI is shown again only when the layer does not hand control back to the
            // inventory.
            if (!from_inventory && scene_map!=null)
            {
				scene_map.show_ui_for_player(player_index);
			}

            // Popups still held by the list are disposed, and its crafting mode returns to 0 for
            // the next opening.
            if (main_window !=null)
            {
                if (main_window.window_trackedit != null)
                {
                    main_window.window_trackedit.dispose();
				}

                if (main_window.window_player_request != null)
                {
                    main_window.window_player_request.dispose();
                }

                main_window.crafting_mode = 0;
			}

            scene_map = null;

            // Drops the crafting tags gathered in start and update.
            player.clear_crafting_tags_around();
			Crafting.favorite_event[player_index] = -1;
		}

        /// <summary>
        /// The list window is the layer's main window for the base class.
        /// </summary>
        protected override Window_Base getMainWindow()
        {
            return main_window;
        }
    }
}
