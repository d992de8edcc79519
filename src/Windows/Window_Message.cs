/*
 * Shows one player's dialogue messages in a window, typing the text a character per frame and
 * handling page turns, pauses, choices and closing. Each frame, update() advances a per-message
 * state machine held in fiber_data, then handles touch input, the skip-progress sprites,
 * positioning, and the updates of sprites and sub-windows. The window reads its message from
 * GameLogic.messages[player_index] and its skip state from GameLogic.temp, and honours the
 * MessageManager page flags when message_manager_mode is set. Gold, choice, number and key-item
 * sub-windows are created only when a message needs them, and are registered in sub_windows so
 * that viewport, depth, player index and disposal reach them. Within a message, process_all_text
 * must run before new_page so that the horizontal scale is known before typing starts.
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
using PELRILOR.Sprites;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
	public class Window_Message : Window_Base
	{
    /// <summary>
    /// Copied from LocString.lang when the window is built; process_all_text and new_page use it to
    /// resolve the game's default font, and any value other than 1 turns "¶§" into a space.
    /// </summary>
    public int lang;
    /// <summary>
    /// Set by a C press or a touch release; while true, wait_for_one_character does not yield, so
    /// the rest of the page is typed in the same frame.
    /// </summary>
    private bool show_fast;
    /// <summary>
    /// Set only by a touch release; while true, the ".", "|" and "!" escapes skip their waits and
    /// pauses.
    /// </summary>
    private bool pause_skip_internal;
    /// <summary>
    /// Copied from the message in update_background; 0 draws the normal window, 1 shows the dark
    /// gradient back_sprite, and any non-zero value sets back_opacity to 0.
    /// </summary>
    private int background;  
    private Game_Message.Position position;
    /// <summary>
    /// Escape-converted text still to be typed; process_character consumes it one character at a
    /// time, across frames.
    /// </summary>
    private string text;
    /// <summary>
    /// Set by the "^" escape; it stops process_input from adding the final input pause when the
    /// text ends.
    /// </summary>
    private bool pause_skip_final;
    private Sprite back_sprite;
    private Bitmap back_bitmap;

    internal int window_width { get { return WIDTH; } }
    /// <summary>
    /// Height that fits the four visible lines.
    /// </summary>
    internal int window_height { get { return fitting_height(visible_line_number); } }
    internal int visible_line_number { get { return 4; } }

    /// <summary>
    /// Set by "&gt;" and cleared by "&lt;" or by each new line, so it fast-forwards at most the
    /// rest of the current line.
    /// </summary>
    private bool line_show_fast;
    public Window_Message(int player_index = 0, Viewport viewport = null)
    {
      // player_index is set before initialize, because initialize reads
      // GameLogic.messages[player_index].
      this.player_index = player_index;
        this.lang = LocString.lang;
        this.viewport = viewport;

        set_multiplayer_opacity();
        initialize();
        // Runs after initialize so the skip sprites pick up the viewport that has just been
        // stored.
        refresh_skippable();
    }

    /// <summary>
    /// Panel bitmap that holds the speaker's face and name; it is shown only for messages that have
    /// a display_face_name.
    /// </summary>
    private Sprite name_sprite;
    private Window_Gold gold_window;
    private Window_MessageChoiceList choice_window;
    private Window_NumberInput number_window;
    private Window_KeyItem item_window;

    /// <summary>
    /// Every sub-window made by add_sub_window, so viewport, z, player index, updates and disposal
    /// can be passed on to all of them.
    /// </summary>
    private List<Window_Base> sub_windows = new List<Window_Base>();
    /// <summary>
    /// Null while idle; while a message is in progress it holds the phase (2 waits for input, 3
    /// finishes), method_data[0] (continue flag), [1] (the current TextPos) and [2] (the
    /// input-started marker).
    /// </summary>
    private FiberData fiber_data;
    
    public const int WIDTH = 512;

    private float scale_x;
    /// <summary>
    /// Set when a new line overflows the page; fiber_main acts on it only at the start of its loop,
    /// so the page turns after the pause has been released.
    /// </summary>
    private bool new_page_requested;

    /// <summary>
    /// True for Center_On_Player and Center_Fixed placement; while it is set, update() stops
    /// following the character.
    /// </summary>
    public bool locked_pos;

    /// <summary>
    /// Per-character sprites used when the message has a non-zero effect; they are disposed on each
    /// new page and when the window closes.
    /// </summary>
    private SpriteSet_Text spriteset_text;

    /// <summary>
    /// Makes the update-after-dispose warning appear only once.
    /// </summary>
    private bool message_logged;

    protected Sprite idle_sprite;
    /// <summary>
    /// Frame counter for the continue indicator, cycling from 0 to 89.
    /// </summary>
    private int idle_timer = 0;

    /// <summary>
    /// Extra height by which the face/name panel reaches below the window's bottom, and the panel's
    /// top offset from the window; both are 0 when no name panel is shown.
    /// </summary>
    public int dh_for_placement = 0;
    public int dy_for_placement = 0;

    /// <summary>
    /// Sub-windows always follow the new index, but the base behaviour runs only when more than one
    /// player exists.
    /// </summary>
    protected override void on_player_index_changed()
    {
      foreach (var subWindow in sub_windows)
      {
        subWindow.player_index = player_index;
      }

      if (GameLogic.players.Length > 1)
      {
        base.on_player_index_changed();
      }
    }

    /// <summary>
    /// Keeps sub-window skins matched to this window's skin.
    /// </summary>
    public override void update_back_filename()
    {
        base.update_back_filename();

        foreach (var subWindow in sub_windows)
        {
            subWindow.update_back_filename();
        }
    }

    /// <summary>
    /// The idle sprite's bitmap comes from the skin named by back_filename, so an existing idle
    /// sprite is rebuilt and laid out again; none is made if there was none.
    /// </summary>
    protected override void on_back_filename_changed(string new_filename, int player_index)
    {
        base.on_back_filename_changed(new_filename, player_index);
        if (idle_sprite != null)
        {
            if (idle_sprite != null)
            {
                idle_sprite.dispose();
                idle_sprite = null;
            }
            create_idle_sprite();
            update_idle_sprite();
        }
    }

    /// <summary>
    /// Index 0 is the "skip" label, 1 the red progress overlay and 2 the teal track; the array is
    /// null while no skip counter is active.
    /// </summary>
    private Sprite[] skippable_sprites = new Sprite[3];

    /// <summary>
    /// The window starts closed (openness 0), and the dark bitmap is built before the back sprite
    /// because create_back_sprite takes it as its bitmap.
    /// </summary>
    public void initialize()
    {
      initialize(0, 0, window_width, window_height);
      GameLogic.messages[this.player_index].visible = false;
      z = 200;
      openness = 0;
      create_all_windows();
      create_dark_back_bitmap();
      create_back_sprite();
      create_name_sprite();
      clear_instance_variables();
    }

    /// <summary>
    /// A null fiber_data is what update_fiber reads as idle, so this also drops any message that is
    /// in progress.
    /// </summary>
    public void clear_instance_variables()
    {
      fiber_data = null;
      background = 0;
      position = Game_Message.Position.Bottom;
      clear_flags();
    }

    /// <summary>
    /// new_page calls this, so fast-forward and skip flags never carry over to the next page.
    /// </summary>
    public void clear_flags()
    {
      show_fast = false;
      line_show_fast = false;
      pause_skip_final = false;
      pause_skip_internal = false;
    }

    /// <summary>
    /// Sets the array to null after disposing it, so refresh_skippable allocates a new one.
    /// </summary>
    private void dispose_skippable_sprite()
    {
        if (skippable_sprites != null)
        {
            for (int i = 0; i < skippable_sprites.Length; i++)
            {
                if (skippable_sprites[i] != null)
                {
                    skippable_sprites[i].dispose();
                    skippable_sprites[i] = null;
                }
            }            
        }
        skippable_sprites = null;
    }

    /// <summary>
    /// Removes the skip sprites when the counter is 0 or less; otherwise it builds them once and
    /// then only resizes the red overlay.
    /// </summary>
    private void refresh_skippable()
    {
        if (GameLogic.temp.skippable_counter[player_index] <= 0)
        {
            dispose_skippable_sprite();
            return;
        }

        // With the hybrid virtual gamepad no hotkey is appended to the label, so the bars use the
        // full label width instead of width minus 28.
        bool virtual_gamepad = InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid;

        skippable_sprites = skippable_sprites ?? new Sprite[3];
        if (skippable_sprites[0] == null)
        {
            Sprite background_sprite = Sprite.Create();
            AdvancedBitmap background_bitmap = new AdvancedBitmap(0);
            string text = "\\}\\}\\_" + DataBase.system.terms.commands["dialogue_skip"].name.localization + "\\'\\{\\{ ";
            if (!virtual_gamepad)
            {
                text += GameTextHelper.convert_hotkey(player_index, Command.Y);
            }
            // The label's escape codes are converted before measuring, so the bitmap is sized to
            // the text as it is drawn.
            text = background_bitmap.convert_escape_characters(text);
            TextPos text_pos = background_bitmap.measure_text_ex(text);
            // Bitmap is 2 px wider than the text and 26 px tall, and the text is drawn at (1,1).
            background_bitmap.setup(text_pos.x + 2, 26);
            background_bitmap.draw_text_ex(1, 1, text, text_pos.x, 24, 2, true, text_pos.height);
            background_sprite.bitmap = background_bitmap;
            background_sprite.z = 215;
            background_sprite.viewport = viewport;

            Sprite teal_sprite = Sprite.Create();
            teal_sprite.bitmap = new Bitmap(Graphics.mono);
            // The track sits at z 194 and the red overlay at 195, so red is drawn over teal; the
            // label, at 215, is above both.
            teal_sprite.color = new Color(128, 128, 0, 255);
            teal_sprite.z = 194;
            if (!virtual_gamepad)
            {
                teal_sprite.zoom_x = background_sprite.width - 28;
            }
            else
            { 
                teal_sprite.zoom_x = background_sprite.width;
            }
            teal_sprite.zoom_y = 4;
            teal_sprite.viewport = viewport;

            Sprite red_sprite = Sprite.Create();
            red_sprite.bitmap = new Bitmap(Graphics.mono);
            red_sprite.color = new Color(255, 0, 0, 255);
            red_sprite.z = 195;
            red_sprite.viewport = viewport;

            

            // Array order matters, because update_skippable_sprites reads the sprites by index.
            skippable_sprites = new Sprite[] { background_sprite, red_sprite, teal_sprite };
            background_sprite.update();
            teal_sprite.update();
            red_sprite.update();
        }

        Sprite overlay_sprite = skippable_sprites[1];
        if (!virtual_gamepad)
        {
            // The overlay grows as the counter falls; for example, a label width of 128 gives a
            // 100 px track, and a counter of 30 out of 60 gives 100 × (1 − 0.5) = 50 px.
            overlay_sprite.zoom_x = (skippable_sprites[0].width - 28) * (1 - (float)GameLogic.temp.skippable_counter[player_index] / (float)GameLogic.temp.skippable_max_value);
        }
        else
        {
            overlay_sprite.zoom_x = skippable_sprites[0].width * (1 - (float)GameLogic.temp.skippable_counter[player_index] / (float)GameLogic.temp.skippable_max_value);
        }
        overlay_sprite.zoom_y = 4;
    }

    /// <summary>
    /// Rebuilds only when the shared changed flag is set, and clears that flag at the end of every
    /// call.
    /// </summary>
    private void update_skippable_sprites()
    {
        if (GameLogic.temp.skippable_changed[player_index])
        {
            refresh_skippable();
        }

        if (skippable_sprites == null) { return; }

        Sprite background_sprite = skippable_sprites[0];
        Sprite overlay_sprite = skippable_sprites[1];
        Sprite teal_sprite = skippable_sprites[2];

        // Shown while a message is busy, and still shown during the first part of closing
        // (openness above 200) if it was visible already; it is hidden while choices are on
        // screen.
        if (GameLogic.messages[player_index].busy || (background_sprite.visible && closing && openness > 200))
        {
            if (GameLogic.messages[player_index].choices.Count > 0)
            {
                background_sprite.visible = false;
                overlay_sprite.visible = false;
                teal_sprite.visible = false;
            }
            else
            {
                // The label is anchored to the window's top-right, 4 px above it, and both bars
                // lie 8 px above the label's bottom.
                int new_x = rectangle.Right - background_sprite.width;
                if (background_sprite.x != new_x)
                {
                    background_sprite.x = new_x;
                }
                background_sprite.y = rectangle.Y - background_sprite.height - 4;
                background_sprite.visible = true;

                overlay_sprite.x = background_sprite.x;
                overlay_sprite.y = background_sprite.bottom - 8;
                overlay_sprite.visible = true;

                teal_sprite.x = background_sprite.x;
                teal_sprite.y = background_sprite.bottom - 8;
                teal_sprite.visible = true;
            }
        }
        else
        { 
            background_sprite.visible = false;
            overlay_sprite.visible = false;
            teal_sprite.visible = false;
        }
        GameLogic.temp.skippable_changed[player_index] = false;
    }

    public override void dispose()
    {
      // Repeated calls do nothing; the virtual gamepad lock is released before the window is torn
      // down.
      if (_disposed) { return; }
      InputManager.remove_virtualgamepad_lock(this);
      base.dispose();
      dispose_all_windows();
      dispose_back_bitmap();
      dispose_all_sprites();
     
    }   

    public override void update()
    {
        // Updates that arrive after disposal are ignored, and the warning is logged once.
        if (_disposed)
        { 
            if(!message_logged)
            {
                MyDebug.LogMessage("Message window is updated while disposed, this is unintended. Skipping to avoid crash.");
                message_logged = true;
            }
          
          return; 
        }
        // Text advances first, so positioning and the sprite updates below see this frame's
        // message state.
        update_fiber();
        update_click_window();
        update_skippable_sprites();
        if (visible)
        {
            if (!locked_pos)
            {
                // In single-player Show_At_Character mode, only y follows the character and x
                // centres the scaled window on screen; for example, render width 1280, width 512
                // and zoom 1 give x = 384.
                Vector2 pos = calc_position_rel_to_character(GameLogic.players[player_index]);
                if (player.message_mode == ScriptMessageMode.Show_At_Character)
                {
                    if (GameLogic.players.Length == 1)
                    {
                        float scale = 1;
                        if (viewport != null)
                        {
                            scale = viewport.zoom;
                        }
                        int new_x = (GraphicSettings.render_width - (int)(width * scale)) / 2;
                        int new_y = (int)pos.Y;
                        Vector2 new_pos = new(new_x, new_y);
                        WindowManager.Position(this, new_pos);
                    }
                    else
                    {
                        WindowManager.Position(this, pos);
                    }
                }
                else
                {
                    WindowManager.Position(this, pos);
                }
               
                if (choice_window != null)
                {
                    if (choice_window.visible)
                    {
                        choice_window.reposition();
                    }
                }

                if (idle_sprite != null)
                {
                    update_idle_sprite();
                }
            }
        }
            
      // The back and name sprites copy x, y and openness after base.update has run.
      base.update();
      update_back_sprite();
      update_name_sprite();
        if (spriteset_text != null)
        {
            spriteset_text.Update();
        }
        update_all_windows();
    }

    /// <summary>
    /// When pausing for text, still allow pushing forward by clicking on the message.
    /// </summary>
    private void update_click_window()
    {
        // skip_by_touch is reset every frame and set again only while a touch is held, meaning
        // neither pressed nor released.
        GameLogic.messages[this.player_index].skip_by_touch = false;
        if (InputManager.direct_mouse_touch_interaction)
        {
          // Touch input is ignored while the message manager has the next page locked.
          if (!this.message_manager_mode || !MessageManager.next_page_locked)
            {
                foreach (TouchLocation touch in InputManager.game_space_touches)
                {
                    if (touch.State == default) { continue; }
                    Vector2 pos = touch.Position;
                    if (viewport != null && viewport.zoom != 1)
                    {                        
                        // When the window is zoomed, the touch is mapped back through the
                        // viewport's inverse transform.
                        pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
                    }
                    // A release ends the pause only if its press landed during that pause;
                    // otherwise it fast-forwards the text and skips the internal waits.
                    if (touch.State.HasFlag(TouchLocationState.Released))
                    {
                        if (touch_skipping_pause)
                        {
                            pause = false;
                        }
                        else
                        {
                            this.show_fast = true;
                            this.pause_skip_internal = true;
                        }
                        touch_skipping_pause = false;
                    }
                    else if (touch.State.HasFlag(TouchLocationState.Pressed))
                    {
                        if (pause)
                        {
                            touch_skipping_pause = true;
                        }
                    }
                    else
                    {
                      GameLogic.messages[this.player_index].skip_by_touch = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Set when a press lands during a pause, so that the matching release ends the pause instead
    /// of fast-forwarding; input_pause clears it.
    /// </summary>
    private bool touch_skipping_pause;

    public override void hide()
    {
        base.hide();
        if (idle_sprite != null)
        {
            idle_sprite.visible = false;
        }
    }

    public override void show()
    {
        base.show();
        if (idle_sprite != null)
        {
            // The idle indicator shows only when the window is fully open.
            idle_sprite.visible = (visible && openness == 255);
        }
    }

    public override Window_Base open()
    {
        // The lock is added only on the move from closed to open; close() removes it only when the
        // window is open, and dispose() also removes it.
        if (is_close)
        {
            InputManager.add_virtualgamepad_lock(this);
        }
        create_idle_sprite();
        if (idle_sprite != null)
        {
            update_idle_sprite();
        }
        return base.open();
    }

    /// <summary>
    /// The timer runs 0–89, and timer/15 gives frames 0–5; frames 4 and 5 map to 2 and 1, so the
    /// animation ping-pongs 0,1,2,3,2,1.
    /// </summary>
    private void update_idle_sprite()
    {
        if (idle_timer < 89)
        {
            ++idle_timer;
        }
        else
        {
            idle_timer = 0;
        }
        int frame = idle_timer / 15;
        if (frame > 3)
        {
            frame = 3 - frame % 3;
        }
        // frame%2 picks the column and frame/2 the row; for example, frame 3 takes the 14×15 cell
        // at (49,80), and the sprite is centred on the window's bottom edge.
        idle_sprite.src_rect_set(33 + 16 * (frame % 2), 64 + 16 * (frame / 2), 14, 15);
        idle_sprite.x = rectangle.Center.X - 8;
        idle_sprite.y = rectangle.Bottom - 16;
        idle_sprite.z = contents_sprite.z + 1;
        idle_sprite.visible = (visible && openness == 255);
    }

    private void create_idle_sprite()
    {
        // Only skinned windows get an indicator; an existing sprite is reused and only its
        // viewport is refreshed.
        if (back_filename != null)
        {
            if (idle_sprite == null)
            {
                idle_sprite = Sprite.Create();
                idle_sprite.bitmap = GraphicCache.system(back_filename, back_recolor);
                idle_sprite.src_rect_set(32, 64, 16, 16);
            }
            idle_sprite.viewport = viewport;
            return;
        }
    }

    public override Window_Base close()
    {
        if (is_open)
        {
            InputManager.remove_virtualgamepad_lock(this);
        }
        if (idle_sprite != null)
        {
            idle_sprite.visible = false;
        }
        return base.close();
    }

    /// <summary>
    /// x centres the zoomed window on the anchor; y moves 96 px per position step plus half a
    /// window height. For example, with height 120 and zoom 1, position 0 gives −3.5 × 32 − 120 =
    /// −232, and position 2 gives 2.5 × 32 + 0 = 80.
    /// </summary>
    private Vector2 calc_position_rel_to_character(Game_Player player)
    {
      float zoom = 1;
      if (viewport != null) { zoom = viewport.zoom; }
      
      float x = - (width * zoom) / 2;

      float y_windows = -3 + (int)this.position * 3 - 0.5f;
      float y = y_windows * 32 + (height / 2f * (int)position - height) * zoom;

      // In battle the anchor is the player's battle centre; elsewhere it is the map position
      // without jump offset.
      if (player.party.in_battle)
      {
        return player.battle_center_screen + new Vector2(x,y);
      }
      else
      {
        return player.screen_pos_no_jump + new Vector2(x,y);
      }
    }

    public void update_fiber()
    {
        // A page request from the message manager ends the pause and forces the finishing phase,
        // then clears both of its flags.
        if (message_manager_mode && MessageManager.next_page_requested)
        {
            pause = false;
            if (fiber_data != null)
            { 
                fiber_data.method_phase = 3;
            }
            MessageManager.next_page_requested = false;
            MessageManager.next_page_locked = false;
        }

        // A negative skip counter means skip: the counter is clamped to 0, the pause is released
        // and the message jumps to the finishing phase.
        if (GameLogic.temp.skippable_counter[player_index] < 0)
        {
            GameLogic.temp.skippable_counter[player_index] = 0;
            pause = false;
            if (fiber_data != null)
            { 
                fiber_data.method_phase = 3;
            }
        }

        if(fiber_data != null)
      {
        fiber_main();
        return;
      }

      // A busy message in mode 0 starts a new run; the skip label is flagged for redraw, and the
      // background is read before reposition, and the first step runs in the same frame.
      if( GameLogic.messages[this.player_index].busy && (int)GameLogic.messages[this.player_index].mode == 0)
      {
        contents.clear();
        fiber_data = new FiberData();
        GameLogic.messages[this.player_index].visible = true;
        GameLogic.temp.skippable_changed[player_index] = true;
          update_background();
        reposition();
        fiber_main();
        return;
      }

      // With no active run and no new message, the message is marked as not visible.
      GameLogic.messages[this.player_index].visible = false;
    }

    /// <summary>
    /// Sub-windows are created on demand by the create_*_window methods, so nothing is built here.
    /// </summary>
    public void create_all_windows()
    {
    }
    
    private void create_item_window()
    {
      item_window = new Window_KeyItem(this);
      add_sub_window(item_window);
    }

    private void create_number_window()
    {
      number_window = new Window_NumberInput(this);
      add_sub_window(number_window);
    }

    private void create_choice_window()
    {
      choice_window = new Window_MessageChoiceList(this);
      add_sub_window(choice_window);
      // Position is copied before reposition, so the first placement uses the current message
      // position.
      choice_window.position = position;
      choice_window.reposition();
    }

    private void create_gold_window()
    { 
      gold_window = new Window_Gold();
        gold_window.player_index = player_index;
      // Starts closed; the "G" escape opens it.
      gold_window.openness = 0;
      add_sub_window(gold_window);
    }

    public void change_viewport(Viewport viewport)
    {
      foreach (Window_Base sub in sub_windows)
      {
        sub.viewport = viewport;
      }
      back_sprite.viewport = viewport;
      name_sprite.viewport = viewport;

        // When the options enable window zoom, the zoom factor is applied to this window's
        // viewport and its draw transform is rebuilt.
        if (GameLogic.options.zoom_windows)
        {
            this.viewport.zoom = GameLogic.options.zoom_f;
            this.viewport.update_draw_transform();
        }
    }

    /// <summary>
    /// Colour of the dark band: black at alpha 160, which fades to fully transparent at the edges.
    /// </summary>
    internal Color back_color1 { get { return new Color(0, 0, 0, 160); } }
    internal Color back_color2 { get { return new Color(0, 0, 0, 0); } }

    /// <summary>
    /// Uses the window's current size, so it must run after initialize has set the size. It draws a
    /// 12 px fade-in at the top, a solid middle and a 12 px fade-out; for example, height 120 gives
    /// a middle band from y 12, 96 px tall.
    /// </summary>
    public void create_dark_back_bitmap()
    {
      back_bitmap = new Bitmap(width, height);
      Rect r = new Rect(0, 0, width, 12);
      Rect r2 = new Rect(0, 12, width, height - 24);
      Rect r3 = new Rect(0, height - 12, width, 12);
      back_bitmap.gradient_fill_rect(r, back_color2, back_color1, true);
      back_bitmap.fill_rect(r2, back_color1);
      back_bitmap.gradient_fill_rect(r3, back_color1, back_color2, true);
    }

    public void create_back_sprite()
    {
      // Drawn one z below the window and hidden until background is 1.
      back_sprite = new Sprite();
      back_sprite.bitmap = back_bitmap;
      back_sprite.visible = false;
      back_sprite.viewport = viewport;
      back_sprite.z = z-1;
    }

    public void create_name_sprite()
    {
      // Fixed 122×146 panel: a 96 px face on top and the name area below it.
      int width = 122;
      int height = 146;
      name_sprite = Sprite.Create();
      name_sprite.viewport = viewport;
      name_sprite.bitmap = new AdvancedBitmap(width, height, "name_sprite"); // bitmap that the message window uses to store the name
      name_sprite.visible = false;
      name_sprite.z = z+2;
    }

    /// <summary>
    /// Fields are nulled so the create_*_window helpers rebuild the sub-windows if they are needed
    /// again.
    /// </summary>
    public void dispose_all_windows()
    {
      foreach (Window_Base sub in sub_windows)
      {
          sub.dispose();
      }
      this.gold_window = null;
      this.choice_window = null;
      this.number_window = null;
      this.item_window = null;
    }

    private void dispose_sub_window(Window_Base window)
    {
      window.dispose();
      sub_windows.Remove(window);
    }

    public void dispose_back_bitmap()
    {
      back_bitmap.dispose();
    }

    public void dispose_all_sprites()
    {
      // back_sprite is disposed without a null check, so create_back_sprite must have run.
      back_sprite.dispose();
      back_sprite = null;
      if (this.name_sprite != null)
      { 
          name_sprite.dispose(); 
      }
      name_sprite = null;
      if (this.spriteset_text != null)
      {
          spriteset_text.Dispose();
      }
      spriteset_text = null;
      if (skippable_sprites != null)
      {
          dispose_skippable_sprite();
      }
      if (idle_sprite != null)
      {
          idle_sprite.dispose();
          idle_sprite = null;
      }
    }

    public void update_all_windows()
    {
        foreach (Window_Base sub in this.sub_windows)
        {
            sub.update();
        }
    }

    /// <summary>
    /// Moves this window, every sub-window and the sprites to one viewport and depth, keeping the
    /// name panel two z steps above.
    /// </summary>
    public void set_depth_params(Viewport viewport, int z)
    { 
      this.viewport = viewport;
      this.z = z;
      foreach (Window_Base sub in sub_windows)
      {
        sub.viewport = viewport;
        sub.z = z;
      }
      if (name_sprite != null)
      {
        name_sprite.viewport = viewport;
        name_sprite.z = this.z + 2;
      }
      if(back_sprite != null)
      {
        back_sprite.viewport = this.viewport;
        back_sprite.z = this.z;
        // At equal z, the back sprite's incremental_value is kept below that of the contents
        // sprite.
        if (back_sprite.incremental_value > this.contents_sprite.incremental_value)
        {
          back_sprite.incremental_value = this.contents_sprite.incremental_value-1;
        }
      }
      if (this.spriteset_text != null)
      {
          spriteset_text.viewport = this.viewport;
          spriteset_text.viewport.z = this.z + 2;
      }
    }

    public void update_back_sprite()
    {
        // Both sprites are needed here; the exception message records whether the window had been
        // disposed.
        if (this.back_sprite == null)
        {
            throw new Exception(string.Format("disposed? {0} this.back_sprite == null", this.disposed));
        }
        if (this.name_sprite == null)
        {
            throw new Exception(string.Format("disposed? {0} this.name_sprite == null", this.disposed));
        }
      this.back_sprite.visible = (this.background == 1);
      if (this.name_sprite.visible)
      {
        // With a name panel shown, the dark band covers the panel instead and is stretched to its
        // height; for example, 146/120 ≈ 1.22.
        this.back_sprite.x = this.name_sprite.x;
        this.back_sprite.y = this.name_sprite.y;
        this.back_sprite.zoom_y = (float)this.name_sprite.height / (float)this.back_sprite.height;
        this.back_sprite.zoom_x = 1;
      }
      else
      {
        back_sprite.y = this.y;
        back_sprite.x = this.x;
        this.back_sprite.ox = 0;
        this.back_sprite.zoom_y = 1;
        this.back_sprite.zoom_x = 1;
      }
      // Fades with the window's opening and closing.
      this.back_sprite.opacity = (byte) this.openness;
      this.back_sprite.update();
    }

    public void update_name_sprite()
    {
      if (this.name_sprite.visible)
      {
        position_name_sprite();
        this.name_sprite.opacity = (byte) this.openness;
        this.name_sprite.update();
      }
    }

    /// <summary>
    /// Runs once per frame while a message is active, and returns whenever it has to wait for time,
    /// a condition, a pause or a per-character yield.
    /// </summary>
    public void fiber_main()
    {
      if (fiber_data.update_waiting()) { return; } // waiting for something

      // pause is showing "👇" the continue sprite - any type of dialogue vertical scrolling has pause as true
      if (this.pause)
      {
          // While the message manager locks the next page, the pause cannot be released.
          if (message_manager_mode && MessageManager.next_page_locked)
          {
              return;
          }
          if (InputManager.trigger(this.player_index,Command.B) ||
              InputManager.trigger(this.player_index,Command.C))
        {
          // The 15-frame input sleep stops the same press from also triggering the next step.
          InputManager.sleep(this.player_index, 15); // some weird flicker bug occurs
          this.pause = false;
        }
        else if (InputManager.touch_release_left(out TouchLocation touch_location))
        {
          InputManager.sleep(this.player_index, 15); // some weird flicker bug occurs
          this.pause = false;
        }
        else
        {
          return;
        }
      }

      TextPos pos;

        // new_page_requested for dynamic pagination 
      while (text != null && text.Length > 0)
      {
        // Typing resumes from the TextPos saved in method_data[1] on an earlier frame.
        pos = fiber_data.method_data[1] as TextPos;

        if (new_page_requested)
        {
          new_page(text, pos);
          new_page_requested = false;
          return; // yield a frame (we want to process 1 page at a time for single player)
        }

        // Takes the first character off text and processes it; the check below returns at once if
        // that character asked to wait or yield.
        process_character(GM.slice_ip(ref text, 0, 1), ref text, pos);

        if ((fiber_data.wait_count > 0 || fiber_data.waiting_for_condition || fiber_data.yielding)) { fiber_data.yielding = false; return; }
      }

      // we have the size of the message, open the window and prepare for the dialogue
      if (fiber_data.method_phase < 2 && GameLogic.messages[player_index].has_text)
      {
        this.open(); // open the window
        // Returns early on every frame while the window is still opening.
        if (fiber_data.wait_for_condition_phase(0, () => !this.is_open)) { return; }

        process_all_text();
        pos = new TextPos();
        pos.scale = scale_x;
        new_page(text, pos);
        fiber_data.method_data[1] = pos;
        fiber_data.method_phase = 2;
        while (text.Length > 0)
        {
          process_character(GM.slice_ip(ref text, 0, 1), ref text, pos);
          if ((fiber_data.wait_count > 0 || fiber_data.waiting_for_condition || fiber_data.yielding)) { fiber_data.yielding = false; return; }
        }

      }

      // Messages without text go straight to the input phase.
      if(fiber_data.method_phase < 2) { fiber_data.method_phase = 2; }

      // Keeps waiting while process_input reports that a choice, number, item or pause is still
      // pending.
      if (fiber_data.wait_for_condition_phase(2, this.process_input)) { return; }
      if (fiber_data.method_phase == 3)
      {
        GameLogic.messages[this.player_index].clear();
        if (gold_window != null) { gold_window.close(); }
        name_sprite.visible = false;

        // Records whether the next message can reuse the open window: it has text, and background
        // and position are unchanged.
        fiber_data.method_data[0] = text_continue;
      }
      
      // If so, the run goes back to phase 0 without closing, so the next message types into the
      // same window.
      if ((bool)fiber_data.method_data[0])
      {
        fiber_data.method_phase = 0;
        fiber_data.Clear();
        return;
      }

      if (fiber_data.method_phase == 3)
      {
        // Closes the window, drops the effect sprites and their move handler, then waits until the
        // window and every sub-window apart from gold have closed.
        close();
        if (spriteset_text != null)
        {
            this.Moved -= spriteset_text.moved;
            spriteset_text.Dispose();
            spriteset_text = null;            
            cleanup_disposed_children();
        }
        fiber_data.wait_for_condition_phase(3, () => !this.all_close);
      }
      else
      {
        // Any other phase ends the run, and the null fiber_data lets update_fiber pick up the next
        // message.
        GameLogic.messages[this.player_index].visible = false;
        fiber_data.Clear();
        fiber_data = null;
      }
    }

    internal bool all_close
    {
      get
      {
        foreach (Window_Base sub in sub_windows)
        {
          // The gold window is not counted, so it cannot hold up the close.
          if (sub.is_close == false && sub != gold_window) { return false; }
        }
        return is_close;
      }
    }

    /// <summary>
    /// Compares the cached background and position with the message's current values.
    /// </summary>
    internal bool text_continue { get { return GameLogic.messages[this.player_index].has_text && !this.settings_changed; } }
    internal bool settings_changed { get { return this.background != GameLogic.messages[this.player_index].background || this.position != GameLogic.messages[this.player_index].position; } }

    public void update_background()
    {
        this.background = GameLogic.messages[this.player_index].background;
        // Background 0 uses the normal multiplayer opacity; any other value hides the window back
        // by setting back_opacity to 0.
        if (this.background == 0)
        {
            set_multiplayer_opacity();
            return;
        }
        this.back_opacity = 0;
    }

    /// <summary>
    /// Chooses the placement from the player's message_mode and clamps the window inside the render
    /// area, minus the safe zone at the bottom.
    /// </summary>
    public void reposition()
    {
      this.position = GameLogic.messages[this.player_index].position;
      // The choice window gets the position even for the error dialogue, which returns before any
      // placement.
      if (this.choice_window != null)
      {
        this.choice_window.position = this.position;
      }

        if (error_message) { return; } // we are displaying the 'content missing' dialogue

        int render_size_x = width;
        int render_size_y = height;
        float scale = 1;
        if(viewport != null)
        {
            scale = viewport.zoom;
            render_size_x = (int)(width * scale);
            render_size_y = (int)(height * scale);
        }


        if (!GameLogic.system.movement_all_players_disabled && (player.message_mode == ScriptMessageMode.Show_At_Character || player.message_mode == ScriptMessageMode.Overworld_Specific))
        {
            locked_pos = false;

            if (ApplicationSettings.is_editor)
            {
                this.x = Math.Max(0, Math.Min((int)pos.X, GraphicSettings.render_width - render_size_x));
                this.y = (int)Math.Max(0, Math.Min((int)pos.Y, GraphicSettings.render_height - (render_size_y + 32 * scale) - GraphicSettings.safezone_offset_bottom_px));
            }
            else
            {
                Vector2 char_pos = calc_position_rel_to_character(GameLogic.players[player_index]);
                if (player.message_mode == ScriptMessageMode.Show_At_Character)
                {
                    if (GameLogic.players.Length == 1)
                    {
                        int new_x = (GraphicSettings.render_width - render_size_x) / 2;
                        int new_y = (int)char_pos.Y;
                        Vector2 new_pos = new(new_x, new_y);
                        WindowManager.Position(this, new_pos);
                    }
                    else
                    {
                        WindowManager.Position(this, char_pos);
                    }
                }
                else
                {
                    WindowManager.Position(this, char_pos);
                }
            }

            if (choice_window != null)
            {
                if (choice_window.visible)
                {
                    choice_window.reposition();
                }
            }
        }
        else if (player.message_mode == ScriptMessageMode.Center_On_Player) // center of player
        {
            locked_pos = true;
            // Shifts by half a window height per position step; y is clamped between 0 and render
            // height minus (window + 12 × scale) minus the safe zone, and zoomed viewports map the
            // result back through the inverse transform.
            int y_offset = (this.height / 2 * (int)this.position);
            int new_x = Math.Max(0, Math.Min((int)player.scenelayer_bounds.Center.X - render_size_x / 2, GraphicSettings.render_width - render_size_x));
            float new_y = Math.Max(0, Math.Min((int)player.scenelayer_bounds.Center.Y - render_size_y + y_offset, GraphicSettings.render_height - (render_size_y + 12 * scale) - GraphicSettings.safezone_offset_bottom_px));
            Vector2 new_pos = new(new_x, new_y);
            if (viewport != null && viewport.zoom > 1)
            {
                new_pos = Vector2.Transform(new_pos, viewport.inverse_draw_transform);
            }
            x = (int)new_pos.X;
            y = (int)new_pos.Y;
        }
        else if (player.message_mode == ScriptMessageMode.Center_Fixed)
        {
            locked_pos = true;
            // Centred on screen and held there by locked_pos.
            this.x = Math.Max(0, Math.Min((GraphicSettings.render_width - this.width) / 2, GraphicSettings.render_width - render_size_x));
            this.y = (int)Math.Max(0, Math.Min((GraphicSettings.render_height - render_size_y) / 2, GraphicSettings.render_height - (render_size_y + 32 * scale) - GraphicSettings.safezone_offset_bottom_px));
            if (choice_window != null)
            {
                if (choice_window.visible)
                {
                    choice_window.reposition();
                }
            }
        }
            else if (GameLogic.system.movement_all_players_disabled)
            { // error dialogue
                // Error dialogue: centred horizontally, with y still taken from the character.
                int new_x = (GraphicSettings.render_width - render_size_x) / 2;
                int new_y = (int)calc_position_rel_to_character(GameLogic.players[player_index]).Y;
                Vector2 new_pos = new (new_x,new_y);
                WindowManager.Position(this, new_pos);
            }

        if(gold_window != null)
        {
            // The gold window hangs over the bottom-right corner, 6 px past the right edge and 13
            // px below the bottom; the "G" escape uses the same offsets.
            gold_window.SetXY(right - gold_window.width + 6, bottom - gold_window.height + 13);
        }
        if (name_sprite.visible)
        {
            position_name_sprite();
        }   
    }

    public void process_all_text()
    { 

      String new_name = GameLogic.messages[this.player_index].font_name;
      // "Default" maps to the library default font and "GDefault" to the game's font for this
      // language.
      if(new_name == "Default") { new_name = Font.default_name; }
      else if(new_name == "GDefault") { new_name = DataBase.system.get_default_game_font_name(lang); } //game default font
      this.contents.font.name = new_name;
      this.reset_font_settings();
      int content_width = contents.width - new_line_x;
      this.text = convert_escape_characters(GameLogic.messages[this.player_index].all_text);
      if (lang != 1) { GM.gsub_ip(ref text, "¶§", " "); } // used for locales that do not use western spacing
     
      // Wraps 2 px inside the content width, then removes trailing spaces before line breaks and
      // any remaining ¶ markers.
      List<String> lines = this.TextWrap(text, content_width - 2);
      this.text = String.Join("\n", lines).Replace(" \n", "\n").Replace("¶", "");

      TextPos pos = this.measure_text_ex(this.text);

      scale_x = 1;
      // Only shrinks; for example, content_width 402 with face offset 110 gives 292, and a widest
      // line of 365 gives a scale of 0.8.
      if (pos.max_x > content_width)
      {
        scale_x = (float)content_width / (float)pos.max_x;
      }
    }

    /// <summary>
    /// Returns true while input is still pending. method_data[2] makes each sub-window's start()
    /// run only once per message.
    /// </summary>
    public bool process_input()
    {
      // if we're choosing an option, 
      if (GameLogic.messages[this.player_index].choice)
      {
        if (choice_window == null) { create_choice_window(); }
        //CHOICE method_data[2] is true
        if (!choice_window.active && this.fiber_data.method_data[2] == null)
        {
          this.fiber_data.method_data[2] = true;
          choice_window.start();
        }
        // A choice keeps the run waiting for as long as its window is active.
        if (choice_window.active) { return true; }
      }
      else if (GameLogic.messages[this.player_index].num_input && this.fiber_data.method_data[2] == null)
      {
        if (number_window == null) { create_number_window(); }
        if (!number_window.active)
        {
          this.fiber_data.method_data[2] = true;
          number_window.start();
        }
        if (number_window.active) { return true; }
      }

      else if (GameLogic.messages[this.player_index].item_choice && this.fiber_data.method_data[2] == null)
      {
        if (item_window == null) { create_item_window(); }
        if (!item_window.active) 
        {
          this.fiber_data.method_data[2] = true;
          item_window.start();
        }
        if (item_window.active) { return true; }
      }

      else if (!this.pause_skip_final && this.fiber_data.method_data[2] == null)
      {
        // The plain end-of-message pause returns true only once; the next call returns false, but
        // fiber_main stays held at its pause check until the player releases it.
        input_pause();
        this.fiber_data.method_data[2] = true; //protects us from having to check for active window, opening multiple windows etc.
        return true;
      }
      return false;
    }

    public void wait(int duration)
    {
      fiber_data.wait(duration);
    }

    public void update_show_fast()
    {
      // Pressing C while text is being typed fast-forwards the rest of the page.
      if (InputManager.trigger(this.player_index, Command.C))
      {
        this.show_fast = true; // a button push
      }
    }

    public void wait_for_one_character()
    {
        update_show_fast();
      if (show_fast == false && line_show_fast == false)
      {
        // Setting yielding makes fiber_main return after this character, so normal speed is one
        // character per frame.
        fiber_data.yielding = true;
      }
    }

    public void new_page(string text, TextPos pos)
    {
      // Clears the page and removes the effect sprites and their Moved handler before new ones are
      // created.
      contents.clear(true);
      if(spriteset_text != null)
      {
          this.Moved -= spriteset_text.moved;
          spriteset_text.Dispose();
          spriteset_text = null;
      }
      
      Game_Message message = GameLogic.messages[player_index];

      string new_name = message.font_name;
      if (new_name == "Default") { new_name = Font.default_name; }
      else if (new_name == "GDefault") { new_name = DataBase.system.get_default_game_font_name(lang); } // game default font

      if (name_sprite == null || name_sprite.disposed)
      {
          create_name_sprite();
      }
      if (!string.IsNullOrWhiteSpace(message.display_face_name))
      {
          create_facename_sprite(message);
          // With a display name the face goes into the side panel; otherwise the face is drawn at
          // the contents origin and the panel is hidden.
          dh_for_placement = (name_sprite.y + name_sprite.height) - this.bottom;
          dy_for_placement = name_sprite.y - this.y;
      }
      else
      {
          name_sprite.visible = false;
          draw_face(message.face_name, message.face_index, 0, 0);
          dh_for_placement = 0;
          dy_for_placement = 0;
      }

      contents.font.name = new_name;
      reset_font_settings();
      // Text starts at new_line_x + 1: 111 with a face, 1 without.
      pos.x = new_line_x + 1;
      pos.y = 0;
      pos.new_line_x = new_line_x + 1;
      pos.height = calc_line_height(text);
      clear_flags();
    }

    internal int new_line_x
    {
        get
        {
            // Reserves 110 px on the left when the message has a face.
            if (!GameLogic.messages[player_index].face_name.empty())
            {
                return 110;
            }
            return 0; // default
        }
    }

    private void create_facename_sprite(Game_Message message)
    {
        if(message == null)
        {
            throw new NullReferenceException("message");
        }
        Bitmap name_bitmap = name_sprite.bitmap;
        if (name_bitmap == null)
        {
            throw new NullReferenceException("bitmap");
        }
        // Face is 96 px wide and centred: (122 − 96)/2 = 13. With background 0 it sits on a window
        // back 12 px narrower; with background 1 the bitmap is cleared and the face is placed 12
        // px down.
        int padding = 6;
        int padding2 = 4;
        if (background == 0)
        {
            GraphicsWindowHelpers.window_back(name_bitmap, name_bitmap.width - 12, name_bitmap.height, this.back_filename, this.back_player_index, this.back_recolor, this.get_ui_color(3), back_texture_index);
            draw_face(message.face_name, message.face_index, (name_bitmap.width - 96) / 2, padding, true, 96, name_bitmap);
        }
        else if (background == 1)
        {
            name_bitmap.clear(false);
            draw_face(message.face_name, message.face_index, (name_bitmap.width - 96) / 2, padding * 2, true, 96, name_bitmap);
        }

        AdvancedBitmap adbitmap = name_bitmap as AdvancedBitmap;
        if (adbitmap == null) { throw new NullReferenceException("adbitmap"); }
        // Name area below the face: x 4, y 104, 114×42 on the 122×146 panel.
        Rect r = new Rect(padding2, 96 + 2 * padding2, name_bitmap.width - 2 * padding2, name_bitmap.height - 96 - 2 * padding2);

        if (background == 0)
        {
            GraphicsWindowHelpers.window_back(name_bitmap, name_bitmap.width, name_bitmap.height - 96 - 2 * padding2, this.back_filename, this.back_player_index, this.back_recolor, this.get_ui_color(3), back_texture_index, 96 + 2 * padding2);
        }

        if (adbitmap.font == null) { throw new NullReferenceException("adbitmap.font"); }
        adbitmap.font.name = contents.font.name;
        adbitmap.font.size = 20;
        var wrapped = adbitmap.TextWrap(message.display_face_name, r.width);
        // Font starts at 20 and drops to 16 at most once if the name wraps to more than one line.
        while (wrapped.Count > 1 && adbitmap.font.size > 16)
        {
            adbitmap.font.size -= 4;
            wrapped = adbitmap.TextWrap(message.display_face_name, r.width);
        }

        // Line height is size − size/6: 17 at 20, 14 at 16.
        int line_height = adbitmap.font.size - adbitmap.font.size / 6;
        r.y += 1;
        if (background == 0)
        {
            // Background 0 centres the lines vertically; for example, one line at 17 gives y = 105
            // + (42 − 17)/2 = 117.
            r.y += (r.height - wrapped.Count * line_height) / 2;
        }
        else
        {
            r.y += padding;
        }
        r.height = line_height;
        foreach (var t in wrapped)
        {
            adbitmap.draw_text(r, t.Trim(), 1);
            r.y += line_height;
        }
        name_sprite.visible = true;
        name_sprite.viewport = this.viewport;
        position_name_sprite();
    }

    internal override void process_normal_character(string c, TextPos pos)
    {
      // Characters with an effect become sprites that follow the window through Moved, and the
      // advance is scaled by pos.scale.
      if (GameLogic.messages[player_index].effect != 0)
      {
          if (spriteset_text == null)
          {
              spriteset_text = new SpriteSet_Text(contents.font, viewport, z + 1);
              Moved += spriteset_text.moved;
          }
        int add_width = contents.font.text_size(c).width;
        spriteset_text.effect = GameLogic.messages[player_index].effect;
        var new_chars = spriteset_text.Append(c, new Vector2(pos.x + contents_pos.X, pos.y + contents_pos.Y));
        add_children(new_chars);
        pos.x += (int)(add_width * pos.scale);
      }
      else
      {
        base.process_normal_character(c, pos);
      }
      // The speech sound plays once for each character.
      if (GameLogic.messages[player_index].Speech_SE != null)
      {
          GameLogic.messages[player_index].Speech_SE.play();
      }
      wait_for_one_character();
    }

    /// <summary>
    /// Word splicing applies while either fast mode is on.
    /// </summary>
    protected override bool word_splicing { get { return show_fast == true || line_show_fast == true; } }

    internal override void process_new_line(string text,  TextPos pos)
    {
      this.line_show_fast = false; // clear
      base.process_new_line(text,pos);
      // When the next line would overflow the page, the text pauses and the page turns at the top
      // of the next fiber_main loop.
      if (need_new_page(text,pos))
      {
        // new page
        this.input_pause();
        new_page_requested = true;
      }
    }

    internal bool need_new_page(string text, TextPos pos)
    {
      // Overflow counts only if text remains; otherwise the end-of-message pause is used instead.
      return pos.y + pos.height > contents.height && !text.empty();
    }

    internal override void process_new_page(ref string text, TextPos pos)
    {
      // An explicit new-page escape is removed from the text, and the page turns right away after
      // a pause.
      GM.slice_ip(ref text, CompiledRegex.NewPage);
      input_pause();
      new_page(text, pos);
    }

    internal override void process_draw_icon(int icon_index, TextPos pos)
    {
      base.process_draw_icon(icon_index, pos);
      // Icons take a typing step the same way characters do.
      wait_for_one_character();
    }

    internal override void process_escape_character(String code, ref string text, TextPos pos)
    { // foolproofing character skip is done here only currently
      switch (code)
      {
        case "G":
          // The escape's number is the currency item id shown in the gold window.
          int value = CompiledRegex.obtain_escape_param(ref text);
          if (gold_window == null) { create_gold_window(); }
          gold_window.currency_item_id = value;
          gold_window.SetXY(right - gold_window.width + 6, bottom - gold_window.height + 13);
          gold_window.open();
          break;
        case ".":
          // Waits of 15 frames (".") and 60 frames ("|") are skipped after a touch fast-forward.
          if (!pause_skip_internal) { wait(15); }
          break; // 'short wait
        case "|":
          if (!pause_skip_internal) { wait(60); }
          break; // 'long wait
        case "!":
          if (!pause_skip_internal) { input_pause(); } //'wait for input
          break;
        case ">": line_show_fast = true; break;
        case "<": line_show_fast = false; break;
        case "^": pause_skip_final = true; break;
        default:
          base.process_escape_character(code, ref text, pos);
          break;
      }
    }

    /// <summary>
    /// Clears touch_skipping_pause so that an earlier press cannot end this pause, and waits 10
    /// frames before input is read.
    /// </summary>
    public void input_pause()
    {
      this.pause = true;
      touch_skipping_pause = false;
      this.wait(10);
    }

    private void add_sub_window(Window_Base window)
    {
      // Sub-windows take this window's viewport and z when they are added.
      window.viewport = viewport;
      window.z = this.z;
      sub_windows.Add(window);
    }

    public void select_if_visible()
    {
      if (this.choice_window != null && this.choice_window.visible)
      {
        WindowManager.Select(this.choice_window.player_index, this.choice_window);
      }
    }

    private void position_name_sprite()
    {
      // With background 0 the panel is moved 6 px left; it is always centred vertically on the
      // window, for example at y − 13 for a height of 120.
      if (this.background == 0)
      {
        this.name_sprite.x = this.x-6;
      }
      else
      {
        this.name_sprite.x = this.x;
      }
      this.name_sprite.y = this.y + (this.height - this.name_sprite.height) / 2;
      this.name_sprite.z = this.z+2;
    }

    /// <summary>
    /// When true, page turns and pause release follow MessageManager's next_page_requested and
    /// next_page_locked flags.
    /// </summary>
    public bool message_manager_mode = false;

    public void process_cancel_from_scene()
    {
      // Cancel is passed on only while the choice window is both active and open.
      if (choice_window != null && choice_window.active && choice_window.is_open)
      {
        choice_window.process_cancel_from_scene();
      }
    }
    /// <summary>
    /// While set, reposition returns before placing the window.
    /// </summary>
    public bool error_message = false;
	}
}
