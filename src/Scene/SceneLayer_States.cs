/*
 * Two-pane list of game states: names on the left in a Window_Command, and on the right a
 * Window_Craft_Description that follows the selected index. start picks window spacing, keeps
 * states with a non-empty name and no HIDE_MENU tag, drops SAVE_AFTER_MAP states outside survival
 * mode, sorts them by gameplay_name and builds the windows. update reads its own direction and
 * cancel keys instead of calling update_cursor_movement. It skips input entirely while
 * transitioning. Cancel closes through the transition and reopens the inventory when the layer
 * came from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

using Microsoft.Xna.Framework;


namespace PELRILOR.Scene
{
    internal class SceneLayer_States : SceneLayer_MenuBase
    {
	    private Window_Command main_window;
	    private Window_Craft_Description description_window;
	    private bool from_inventory;
	    /// <summary>
	    /// Starts at 0, matching the first selection the description is given in create_windows.
	    /// </summary>
	    private int last_index;
	    private bool debug;
	    private State[] list_states;
	    /// <summary>
	    /// One command per entry of list_states, at the same index.
	    /// </summary>
	    private  WindowCommand[] list_states_command;

	    internal override IEnumerable<Window_Base> get_all_windows()
	    {
		    yield return main_window;
		    yield return description_window;
	    }

	    protected override void clear_all_windows()
		{
			main_window = null;
			description_window = null;
		}

	    public SceneLayer_States(int player_index, bool from_inventory) : base(player_index)
        {
	        this.from_inventory = from_inventory;
        }

        /// <summary>
        /// string.CompareTo is culture-sensitive, so the order follows the current culture.
        /// </summary>
        int compare_states(State a, State b){
        	return a.gameplay_name.CompareTo(b.gameplay_name);
		}

	    /// <summary>
	    /// On touch UIs, places the back sprite 10 px left of the list and centres it vertically.
	    /// For a list at y 100 with height 420 and a 40-high sprite, the sprite's y is 290.
	    /// </summary>
	    protected override void OnTransitionInFinished()
	    {
		    base.OnTransitionInFinished();
		    if (InputManager.touch_friendly_ui)
		    {
			    this.create_back_sprite();
			    this.positionate_back_sprite(this.main_window.x - back_sprite.width - 10, this.main_window.y + this.main_window.height / 2 - this.back_sprite.height / 2);
		    }
	    }

	    internal override void start()
        {
            base.start();
            this.viewport.z = 205;

            // Multiplayer on a render of 1280 wide or 720 high or smaller uses no gap.
            // cell_spacing is static, so the change affects every inventory grid.
            if (!singleplayer &&
	            (GraphicSettings.render_width <= 1280 ||
	             GraphicSettings.render_height <= 720))
            {
	            window_spacing = 0;
            }
	        else if (singleplayer)
	        {
		        window_spacing = 6;
		        Window_InventoryGrid_Base.cell_spacing = 4;
	        }
	        else
	        {
		        window_spacing = 3;
		        Window_InventoryGrid_Base.cell_spacing = 3;
	        }
	        
	        if (GameLogic.options.zoom_windows)
			{
				change_viewport_zoom_and_transform(new List<Viewport> { this.viewport });
			}

	        var working_states = DataBase.states.Where(x => !string.IsNullOrEmpty((string)x.name) && !x.has_tag(FilterTagId.HIDE_MENU)).ToList();
	        if (!GameLogic.IsSurvivalMode)
	        {
		        working_states = working_states.Where(x => !x.has_tag(FilterTagId.SAVE_AFTER_MAP)).ToList();
	        }
            working_states.Sort(compare_states);
            list_states = working_states.ToArray();
            list_states_command = new WindowCommand[list_states.Length];
            
            this.create_windows();

            WindowManager.Select(player_index, this.main_window);
            this.main_window.activate(true);
        }
	    
	    /// <summary>
	    /// Disposes any existing windows first, so it can run again when debug mode rebuilds the
	    /// layer.
	    /// </summary>
	    void create_windows(){
            if(this.main_window != null) {
            	this.main_window.dispose();
            }
            if(this.description_window != null) {
            	this.description_window.dispose();
            }
			
            // state names
            for (int i = 0; i < list_states.Length; i++)
            {

                State state = list_states[i];
	            list_states_command[i] = new WindowCommand(state.ToStringEx(ListDisplayMode.IconName),$": {i}", true, null);
            }
            var input_index = InputManager.player_to_input_index[player_index];
            // This value becomes the height of both windows: 420, or 330 with more than two
            // players.
            var width = 420;
            if (GameLogic.players.Length > 2) width = 330; 
            var p_width = 224;
            var p_width2 = 320;
            
            // Reserves both panes plus the gap between them. No window exists yet at this point.
            setBounds(input_index, p_width + p_width2 + window_spacing, width);
            this.main_window = new Window_Command(
                x: bounds.x, y: bounds.y,
                width: p_width, height: width,
                commands: this.list_states_command,
                player_index: player_index, viewport: this.viewport);
            this.main_window.arrows_visible = true;
            this.main_window.activate(true);
            this.main_window.update_scrollbar();
            this.main_window.transitionBehav = TransitionBehaviour.top;

            // description window (parte a dx)
            var descrWindowWidth = p_width2;

            this.description_window = new Window_Craft_Description
	            (player_index, false,
                    main_window.x + main_window.width + window_spacing,
                    main_window.y,
                    descrWindowWidth, width, -1, usage: Control_ItemDescription_Panel.Usage.States);
            this.description_window.viewport = this.viewport;
            // Shows the first state's description, matching last_index = 0.
            this.description_window.selected_item = list_states[main_window.index];
            this.description_window.transitionBehav = TransitionBehaviour.bottom;

            // Only builds the transition manager if setBounds above did not already create it.
            this.post_reposition();
        }


	    protected override bool there_is_active_window
	    {
		    get
		    {
			    // True whenever main_window exists. The description window check only matters when
			    // main_window is null.
			    Window_DB_Base window_DB = new Window_DB_Base[1]{description_window}.FirstOrDefault(delegate(Window_DB_Base x)
					{
				return x != null && x.active && x.selected;
			    });
				
			    return window_DB != null || main_window != null;
		    }
	    }

	    protected override Rectangle rectangle_scene
	    {
		    get
		    {
			    // The width includes a trailing window_spacing after the description pane.
			    return new Rectangle(main_window.x, main_window.y, main_window.width + window_spacing + description_window.width + window_spacing, main_window.height);
		    }
	    }

	    internal override void update()
        {
	        if (transitioning)
	        {
		        base.update();
		        return;
	        }

	        // An inactive list still follows touch selection.
	        if (!main_window.active)
		    {
		        main_window.update_touch_selection(true);
		    }
            if (ApplicationSettings.DebugMode && InputManager.trigger(player_index, Command.CTRL, true)) {
                debug = !debug;
                // Rebuilding resets the list's index, so the selection is restored afterwards.
                var selected_index = main_window.index;
                this.create_windows();
                main_window.select(selected_index);
            }
			
            // Only one key is handled per frame. RIGHT is checked before LEFT here, the reverse of
            // update_cursor_movement.
            if (InputManager.repeat(player_index, Command.RIGHT))
            {
                this.right_pressed(InputManager.trigger(player_index, Command.RIGHT, false));
            }
            else if (InputManager.repeat(player_index, Command.LEFT))
            {
            	left_pressed(InputManager.trigger(player_index, Command.LEFT, false));
            }
            else if (InputManager.repeat(player_index, Command.UP))
            {
            	up_pressed(InputManager.trigger(player_index, Command.UP, false));
            }
            else if (InputManager.repeat(player_index, Command.DOWN))
            {
            	down_pressed(InputManager.trigger(player_index, Command.DOWN, false));
            }
            else if (InputManager.trigger(player_index, Command.B, true) || InputManager.clicked_outside_window)
            {
                Sound.play_cancel();
                InputManager.clicked_outside_window = false;
                on_cancel_pressed();

            }
            // Runs after input so the index check below sees this frame's cursor move.
            base.update();           
            // The description updates only when the list index has changed.
            if (main_window.index != last_index) {
            	last_index = main_window.index;
				description_window.selected_item = list_states[main_window.index];
				
			}
        }

	    /// <summary>
	    /// Returning to the inventory keeps the UI hidden while closing, and the next layer is
	    /// pushed after the transition out.
	    /// </summary>
	    protected override bool on_cancel_pressed()
	    {
		    SceneLayer_Base _next = null;
		    if (from_inventory)
		    {
			    _next = SceneManager.create_inventory_layer_from_sublayer(player_index, true, true, -1);
		    }
		    this.begin_close(from_inventory, _next);
		    return true;
	    }
	    
	    internal override void activate()
        {
        	// The description is refreshed before the base activation runs.
        	description_window.refresh();
            base.activate();
        }

	    internal override void terminate()
	    {
		    
		    InputManager.DetachAllHandlersFrom(this, player_index, dispose: true);
            base.terminate();
        }
	    
	    /// <summary>
	    /// Feedback is shown in the description panel instead of the base hint sprite.
	    /// </summary>
	    public override void show_feedback(string text, int posx = -1)
	    {
		    
		    description_window.show_feedback(text, 1.5f, new Point(0, 0), 164);

	    }
	    
	    protected override Window_Base getMainWindow()
	    {
		    return this.main_window;
	    }
	    
    }
}
