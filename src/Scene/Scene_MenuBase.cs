/*
 * Base for menu scenes. It owns a background sprite and an optional help window, and it sends
 * keyboard, gamepad and touch input to the window that currently has a movable cursor. It can also
 * run a window transition before the scene closes. Each update advances the transition. Subclasses
 * call update_cursor_movement and update_handling, which find the cursor window through
 * get_all_windows and a recursive popup search, then pass the press on. Touch tracking keeps the
 * last location for each touch id in shared lists, and an outside click empties them. Entering a
 * numpad digit sequence, or a D-pad sequence while both triggers are held, toggles debug mode or
 * on-screen logging.
 */
using PELRILOR.Windows;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Base;
using PELRILOR.Drawing;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Input;

namespace PELRILOR.Scene
{
    public abstract class Scene_MenuBase : Scene_Base
    {
        protected Sprite
        background_sprite;
        protected Window_Help
        help_window;
        /// <summary>
        /// Index into GameLogic.parties and GameLogic.players for the party and player properties.
        /// It is also the player whose Command.C, B and START triggers update_handling reads, while
        /// cursor movement always reads player 0.
        /// </summary>
        public int player_index;
        /// <summary>
        /// Holds the last known location of each touch id that is still down, kept by
        /// update_mouse_touch_movement. It is emptied when no touches remain or when an outside
        /// click is flagged.
        /// </summary>
        protected List<TouchLocation>
        old_touches = new List<TouchLocation>();
        /// <summary>
        /// Holds only the most recent newly pressed touch and is cleared together with old_touches.
        /// </summary>
        protected List<TouchLocation>
        first_touches = new List<TouchLocation>();
        /// <summary>
        /// Sampled at the start of update_cursor_movement and passed to every cursor move and page
        /// move, so it reflects the Shift state of the frame in which the move happened.
        /// </summary>
        bool holding_shift;
        protected bool transitioning;
        /// <summary>
        /// Set to request a cancel. update_handling consumes and clears it, and while it is set
        /// update_mouse_touch_movement drops all tracked touches.
        /// </summary>
        protected bool clicked_outside_window;
        protected TouchLocation
        releasedTouch;
        /// <summary>
        /// Optional transition driver. When it is null, begin_close finishes at once and
        /// transitioning stays false.
        /// </summary>
        WindowTransitionManager transitionManager;
        //------------------------------------------------------------------------
        protected override IEnumerable<Window_Base> get_all_windows()
        {
            // May yield null. The hint helpers filter nulls out, and subclasses chain this after
            // their own windows, so the help window is searched last.
            yield return help_window;
        }
        protected override void clear_all_windows()
        {
            help_window = null;
        }
        //------------------------------------------------------------------------
        public Game_Party party
        {
            get { return GameLogic.parties[player_index]; }
        }
        //------------------------------------------------------------------------
        public Game_Player player
        {
            get { return GameLogic.players[player_index]; }
        }
        internal override void start()
        {
            // The background is created right after base.start, so it exists before a subclass
            // override that calls base.start creates its own windows.
            base.start();
            create_background();
        }
        internal override void terminate()
        {
            // The guard makes repeated calls return early. The transition manager is disposed and
            // nulled before base.terminate, and the background is disposed last.
            if (terminated) return;
            if (transitionManager != null)
            {
                transitionManager.dispose();
                transitionManager = null;
            }
            base.terminate();
            dispose_background();
        }
        public virtual void begin_close(bool KeepUIHidden, System.Action transition_finished_handler)
        {
            // Runs the closing transition and calls transition_finished_handler when it ends.
            // Without a manager the handler, which may be null, is invoked at once, so callers get
            // the callback either way.
            if (transitionManager != null)
            {
                transitionManager.onTransitionOutFinished = transition_finished_handler;
                transitionManager.StartTransitionOut();
            }
            else
            {
                transition_finished_handler?.Invoke();
            }
        }

        internal override void update()
        {
            // The flag is recomputed every frame before base.update, so code running later in this
            // frame sees the current state. It becomes false on the first frame the manager
            // reports no transition.
            if (transitionManager != null && transitionManager.transitioning)
            {
                transitionManager.UpdateTransitions();
                transitioning = true;
            }
            else
                transitioning = false;
            base.update();
        }
        internal void update_cursor_movement()
        {
            // The branches are exclusive, so only one action happens per frame, checked in the
            // order left, right, up, down, R, L, Home, End, Tab. repeat fires on the first press
            // and on auto-repeat, but the trigger value passed as wrap is true only on the first
            // press, so held repeats are never given wrap.
            holding_shift = InputManager.press(0, Command.SHIFT);

            if (InputManager.repeat(0, Command.LEFT))
            {
                left_pressed(InputManager.trigger(0, Command.LEFT));
            }
            else if (InputManager.repeat(0, Command.RIGHT))
            {
                right_pressed(InputManager.trigger(0, Command.RIGHT));
            }
            else if (InputManager.repeat(0, Command.UP))
            {
                up_pressed(InputManager.trigger(0, Command.UP));
            }
            else if (InputManager.repeat(0, Command.DOWN))
            {
                down_pressed(InputManager.trigger(0, Command.DOWN));
            }
            else if (InputManager.repeat(0, Command.R))
            {
                pgdown_pressed();
            }
            else if (InputManager.repeat(0, Command.L))
            {
                pgup_pressed();
            }
            else if (InputManager.keyClick(Keys.Home))
            {
                home_pressed();
            }
            else if (InputManager.keyClick(Keys.End))
            {
                end_pressed();
            }
            else if (InputManager.keyClick(Keys.Tab))
            {
                tab_pressed(holding_shift);
            }
        }
        protected bool update_handling()
        {
            // Accept wins over cancel in the same frame. The method returns the cursor window's
            // result, or false when no window with a movable cursor is found.
            if (InputManager.trigger(player_index, Command.C))
            {
                return on_accept_pressed();
            }
            else if (InputManager.trigger(player_index, Command.B)
                    || InputManager.trigger(player_index, Command.START)
                     || clicked_outside_window)
            {
                // Cleared before delegating, so one outside click produces exactly one cancel.
                clicked_outside_window = false;
                return on_cancel_pressed();
            }
            return false;
        }
        protected virtual void update_mouse_touch_movement()
        {
            // An outside click discards all tracked touches for this frame and skips the rest of
            // the update.
            if (clicked_outside_window)
            {
                first_touches.Clear();
                old_touches.Clear();
                return;
            }
            else if (InputManager.game_space_touches.Count() == 0)
            {
                // No touches were reported this frame, so everything is forgotten and the next
                // press starts fresh.
                first_touches.Clear();
                old_touches.Clear();
            }
            else
            {
                foreach (TouchLocation TouchLocation in InputManager.game_space_touches)
                {
                    if (TouchLocation.State != TouchLocationState.Invalid)
                    {
                        // Finds the stored entry for this touch id. A release removes it and steps
                        // i back so the element that slides into slot i is not skipped. A move
                        // replaces the entry with the new location at the end of the list.
                        for (int i = 0; i < old_touches.Count; i++)
                        {
                            TouchLocation old_touch = old_touches[i];
                            if (old_touch.Id == TouchLocation.Id)
                            {
                                if (TouchLocation.State == TouchLocationState.Released)
                                {
                                    old_touches.Remove(old_touch);
                                    --i;
                                }
                                else
                                {
                                    if (old_touch.Position != TouchLocation.Position)
                                    {
                                        old_touches.Remove(old_touch);
                                        old_touches.Add(TouchLocation);
                                    }

                                    
                                }
                            }
                        }
                        // A new press is recorded and becomes the only entry in first_touches, so
                        // when two fingers land together the one enumerated later wins.
                        if (TouchLocation.State == TouchLocationState.Pressed)
                        {
                            old_touches.Add(TouchLocation);
                            first_touches.Clear();
                            first_touches.Add(TouchLocation);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns false as soon as touchPos lies inside any extra rectangle, with each rectangle
        /// mapped through the viewport's draw transform first. Otherwise it returns true when the
        /// point is outside the transformed rectangle_scene. With the defaults there are no extra
        /// rectangles and the scene rectangle is the full render size.
        /// </summary>
        protected bool click_outside_rect(Vector2 touchPos)
        {
            foreach (Rectangle rect in other_rectangles_scene)
            {
                var r2 = new Rect(rect);
                r2.transform(viewport.draw_transform);
                if (r2.contains(touchPos))
                {
                    return false;
                }
            }
            var r = new Rect(rectangle_scene);
            r.transform(viewport.draw_transform);
            return !r.contains(touchPos);
        }
        IMovableCursor window_with_movable_cursor()
        {
            // Returns the first cursor-bearing window in get_all_windows order, so a subclass's
            // yield order decides which window gets input when several qualify.
            foreach (Window_Base window_Base in get_all_windows())
            {
                if (!SortableGraphicItem.Valid(window_Base)) continue;
                IMovableCursor c = window_with_movable_cursor_recursive(window_Base);
                if (c != null) return c;
            }
            return null;
        }
        IMovableCursor window_with_movable_cursor_recursive(PELRILOR.Drawing.Window window)
        {
            // The search is depth-first. While a DB window has a popup selected, its valid popup
            // is searched first; if that popup is not valid, each valid RPG popup is searched in
            // order. A result from the single popup is returned only if that popup is not
            // disposed, and otherwise null is returned without testing the parent. If the popup
            // list yields nothing, the window itself must be active, ISelectable with selected
            // set, and an IMovableCursor.
            Window_DB_Base DB_window = window as Window_DB_Base;

            // Exits only for an invalid DB window; a window that is not a Window_DB_Base still
            // reaches the active and selected checks below.
            if (DB_window != null && !SortableGraphicItem.Valid(DB_window)) return null;

            if (DB_window != null && DB_window.popup_selected)
            {
                if (SortableGraphicItem.Valid(DB_window.popup_window))
                {
                    IMovableCursor c = window_with_movable_cursor_recursive(DB_window.popup_window);
                    if (c != null && !DB_window.popup_window.disposed) return c;
                    return null;
                }
                else if (DB_window.popup_windows_rpg != null && DB_window.popup_windows_rpg.Count > 0)
                {
                    foreach (PELRILOR.Windows.Window_Base w in DB_window.popup_windows_rpg)
                    {
                        if (!SortableGraphicItem.Valid(w)) continue;
                        IMovableCursor c = window_with_movable_cursor_recursive(w);
                        if (c != null) return c;
                    }
                }
            }
            if (!window.active) return null;
            if (window as ISelectable == null) return null;
            if (!(window as ISelectable).selected) return null;
            if (window as IMovableCursor == null) return null;
            return window as IMovableCursor;
        }
        bool on_accept_pressed()
        {
            // Accept and cancel share this pattern: with no eligible window the press is reported
            // as unhandled by returning false.
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window == null) return false;
            return movable_window.on_accept_pressed();
        }
        bool on_cancel_pressed()
        {
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window == null) return false;
            return movable_window.on_cancel_pressed();

        }
        //------------------------------------------------------------------------
        protected virtual void up_pressed(bool wrap)
        {
            // Each direction passes on the wrap flag and the Shift state, and nothing happens when
            // no window qualifies. Subclasses override these methods to redirect presses.
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_up(wrap, holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void down_pressed(bool wrap)
        {
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_down(wrap, holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void left_pressed(bool wrap)
        {
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_left(wrap, holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void right_pressed(bool wrap)
        {
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_right(wrap, holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void pgdown_pressed()
        {
            // R pages down and L pages up. Paging receives only the Shift state, with no wrap
            // flag.
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_pagedown(holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void pgup_pressed()
        {
            IMovableCursor movable_window = window_with_movable_cursor();
            if (movable_window != null) movable_window.cursor_pageup(holding_shift);
        }
        //------------------------------------------------------------------------
        protected virtual void home_pressed()
        {
        }
        //------------------------------------------------------------------------
        protected virtual void end_pressed()
        {
        }
        //------------------------------------------------------------------------
        protected virtual void tab_pressed(bool holding_shift)
        {
        }
        internal virtual void create_background()
        {
            // Uses the shared background bitmap from SceneManager, with the sprite color set to
            // white at full alpha.
            background_sprite = new Sprite();
            background_sprite.bitmap = SceneManager.background_bitmap;
            background_sprite.color.set(255, 255, 255, 255);
        }
        public virtual void dispose_background()
        {
            // After the first call the field is null, so later calls do nothing.
            if (background_sprite != null) background_sprite.dispose();
            background_sprite = null;
        }
        internal virtual void create_help_window()
        {
            // start does not call this. A subclass that wants a help window calls it, and the
            // window draws in the scene viewport.
            help_window = new Window_Help();
            help_window.viewport = viewport;
        }
        /// <summary>
        /// Each sequence has five entries, which matches the capacity given to entered_sequence.
        /// Keyboard entries are 0 to 9 from the numpad, and D-pad entries are 1 for down, 2 for
        /// left, 3 for right and 4 for up.
        /// </summary>
        static private int[] hb_sequencei = new int[] { 4, 2, 3, 1, 4 };
        static private int[] public_sequencei = new int[] { 2, 4, 3, 1, 2 };
        static private int[] log_sequencei = new int[] { 4, 2, 1, 2, 4 };
        static private int[] record_sequencei = new int[] { 4, 3, 1, 3, 4 };
        static private int[] replay_sequencei = new int[] { 1, 3, 4, 3, 1 };

        public FixedList<int> entered_sequence = new FixedList<int>(5);

        protected void update_sequence_unlock()
        {
            // Keyboard state is read directly. Only the first numpad digit in the pressed-key
            // array counts, and a digit equal to the last entered one is ignored, so holding a key
            // across frames adds it once. An empty sequence gives 0 from LastOrDefault, so a first
            // NumPad0 press is not recorded. For example, with a last entry of 4, pressing NumPad2
            // appends 2 and checks for a match.
            Keys[] keys = Keyboard.GetState().GetPressedKeys();
            if (keys.Length > 0)
            {
                var numpad_key_pressed = keys.FirstOrDefault(x => x >= Keys.NumPad0 && x <= Keys.NumPad9);
                if (numpad_key_pressed != Keys.None)
                {
                    // The numpad keys are contiguous in the Keys enum, so subtracting NumPad0
                    // gives 0 to 9.
                    int value = (int)(numpad_key_pressed - (int)Keys.NumPad0);
                    if (value != entered_sequence.LastOrDefault())
                    {
                        entered_sequence.Add(value);
                        check_if_sequence_match();
                    }
                }
            }
            // D-pad entries count only while both triggers are held. They use click, so each press
            // adds one entry, and there is no filter for repeated digits. A right stick click in
            // this chord shows the version hint, but only in debug mode.
            if (InputManager.buttonPress(0, Buttons.LeftTrigger) && InputManager.buttonPress(0, Buttons.RightTrigger))
            {
                if (InputManager.buttonClick(0, Buttons.RightStick) && ApplicationSettings.DebugMode)
                    showVersionHint();
                if (InputManager.buttonClick(0, Buttons.DPadDown))
                {
                    entered_sequence.Add(1);
                    check_if_sequence_match();
                }
                else if (InputManager.buttonClick(0, Buttons.DPadLeft))
                {
                    entered_sequence.Add(2);
                    check_if_sequence_match();
                }
                else if (InputManager.buttonClick(0, Buttons.DPadRight))
                {
                    entered_sequence.Add(3);
                    check_if_sequence_match();
                }
                else if (InputManager.buttonClick(0, Buttons.DPadUp))
                {
                    entered_sequence.Add(4);
                    check_if_sequence_match();
                }
            }
        }

        protected virtual void showVersionHint()
        {
            // Anchors the version text to the first non-null window, 4 pixels above its top. With
            // no window nothing is shown.
            var w = get_all_windows().FirstOrDefault(x => x != null);
            if (w != null)
            {
                var bitmap = this.show_hint_text(DataBase.ApplicationFullVersionText, w, 6);
                bitmap.y = w.y - bitmap.height - 4;
            }
        }
        private bool  check_if_sequence_match()
        {
            // Either of the two debug sequences toggles debug mode, and the log sequence toggles
            // on-screen debug output. For example, entering 4, 2, 3, 1, 4 matches hb_sequencei. A
            // match clears the entered digits so the next sequence starts empty; without a match
            // the digits stay.
            bool match = entered_sequence.SequenceEqual(hb_sequencei) || entered_sequence.SequenceEqual(public_sequencei);
            if (match)
            {
                entered_sequence.Clear();
                activate_deactivate_debug_mode();
                return true;
            }
            else if (entered_sequence.SequenceEqual(log_sequencei))
            {
                entered_sequence.Clear();
                MyDebug.outputToScreen = !MyDebug.outputToScreen;
                MyDebug.WriteLine($"output to screen is {MyDebug.outputToScreen}");
                return true;
            }
            return false;
        }
        protected void activate_deactivate_debug_mode(int posx = -1, int posy = -1)
        {
            // Toggles the setting and shows the new value. The default posx and posy of -1 leave
            // placement to show_debug_text.
            if (ApplicationSettings.DebugMode)
            {
                ApplicationSettings.DebugMode = false;
            }
            else
            {
                ApplicationSettings.DebugMode = true;
            }
            show_debug_text($"Debug mode = {ApplicationSettings.DebugMode}",posx,posy);
        }

        protected void show_debug_text(string text, int posx =-1, int posy = -1)
        {
            // Shows text on the first non-null window and always writes it to the debug log. posx
            // sets the left edge, corrected by the bitmap's ox origin. posy sets y directly;
            // otherwise the text sits 4 pixels above the window, so a window at y 100 with a
            // 20-high bitmap puts it at y 76.
            var w = get_all_windows().FirstOrDefault(x => x != null);
            if (w != null)
            {
                var bitmap = this.show_hint_text(text, w, 6);
                if (posx!=-1)
                {
                    bitmap.x = posx + bitmap.ox;
                }
                if (posy != -1)
                {
                    bitmap.y = posy;
                }
                else
                    bitmap.y = w.y - bitmap.height - 4;
            }
            MyDebug.WriteLine(text);
        }
        protected virtual List<Rectangle> other_rectangles_scene
        {
            // Screen areas that click_outside_rect treats as inside. The list is empty by default,
            // and a new list is built on each read.
            get { return new List<Rectangle>(); }
        }
        protected virtual Rectangle rectangle_scene
        {
            // The area outside of which a touch counts as an outside click. It defaults to the
            // whole render size.
            get { return new Rectangle(0, 0, GraphicSettings.render_width, GraphicSettings.render_height); }
        }
    }
}
