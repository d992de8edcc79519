/*
 * Base for windows whose content is a tree of controls under one Frame. Subclasses build the
 * controls in make_controls_list, and setup wraps that call, then sizes the contents, draws and
 * activates the window. Each update redraws the frame when it or a child is invalid, rebuilds
 * everything after Invalidate, recalibrates controls after a move, updates popups and, while
 * active, turns touches into frame hit tests. Cursor, tab, clipboard, accept and cancel commands
 * go to the frame's subcontrol with the matching interface while the window is active, and to the
 * open popup while it is not. Popups get a higher z and, when a control needs a special viewport,
 * a separate popup viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace PELRILOR.Windows
{
    /// <summary>
    /// frame is only created in initialize, so the parameterless constructor must be followed by
    /// initialize before setup, update, refresh or dispose are used.
    /// </summary>
    public abstract class Window_DB_Base : Window_Base, ISelectable, IMovableCursor
    {
        /// <summary>
        /// The single modal popup. While it is set and this window is inactive, command calls are
        /// forwarded to it.
        /// </summary>
        public Window_DB_Popup popup_window;
        #region X, Y updates
            private int _window_width;
            private int _window_height;
            /// <summary>
            /// Set by Invalidate and consumed by the next visible update, which rebuilds all
            /// controls through setup.
            /// </summary>
            private bool _invalid;
            /// <summary>
            /// Argument last given to setup. It is kept so the rebuild in update passes the same
            /// value to make_controls_list again.
            /// </summary>
            public object ext;
            /// <summary>
            /// Raised by add_control and sub_control_added for controls with uses_special_viewport,
            /// and reset by setup before the controls are rebuilt.
            /// </summary>
            public bool has_viewport_contents = false; // determines whether to use another viewport for popup windows
            /// <summary>
            /// Root container of every control. Drawing, hit tests, tab order and command routing
            /// all start here.
            /// </summary>
            internal Frame frame;
            protected Control last_added_control;
            public bool double_click; // used to determine whether we double clicked (handled externally)
        #endregion
        /// <summary>
        /// General popups shown through show_popups. The list is null whenever none are open, and
        /// dismiss_popups_rpg sets it back to null once it empties.
        /// </summary>
        public List<Window_Base> popup_windows_rpg;
        /// <summary>
        /// Focus restored by activate(true). setup clears it, so a rebuilt window doesn't reselect
        /// a control from the old tree.
        /// </summary>
        internal Control last_selected_control;
        /// <summary>
        /// Set when x or y really changes. The next visible update calls recalibrate_controls once
        /// and clears it.
        /// </summary>
        private bool control_calibration_lost;
        internal int controls_cursor_size_boost;
        #region X,Y property
            public override int x
            {
                get
                {
                    return base.x;
                }
                set
                {
                    // An unchanged value returns early, so repeated assignments don't force a
                    // recalibration.
                    if (base.x == value) { return; }
                    base.x = value;
                    // recalibrate
                    control_calibration_lost = true;
                }
            }

            public override int y
            {
                get
                {
                    return base.y;
                }
                set
                {
                    if (base.y == value) { return; }
                    base.y = value;
                    // recalibrate
                    control_calibration_lost = true;
                }
            }

        #endregion
        /// <summary>
        /// Inset of the frame on every side. For a 200 by 100 window the frame sits at (6, 6) with
        /// size 188 by 88, which is why at least 18 by 18 is asked for.
        /// </summary>
        public int lx = 6; // left offset of frame
        /// <summary>
        /// Visibility of each control in Flatten order, taken by hide and given back in the same
        /// order by show.
        /// </summary>
        private List<bool> _visible_saved;
        /// <summary>
        /// Extra z used by show_popup. show_popups always adds 2.
        /// </summary>
        protected int popup_delta_z = 2;
        #region constructors

        public Window_DB_Base()
        {
            back_opacity = 255;
        }

        // you will need to guarantee a rectangle of at least (18, 18) for corner misalignment compensation
        public Window_DB_Base(int x, int y, int width, int height)
        {
            back_opacity = 255;
            initialize(x, y, width, height); 
        }

        public void initialize(int x, int y, int width, int height)
        {
            // The frame is created after the base window so it can be inset from the final width
            // and height. apply_selection_effect runs last, once the frame exists.
            base.initialize(x, y, width, height);
            // align frame nicely
            frame = new Frame(this);
            frame.x = lx;
            frame.y = lx;
            frame.width = width - 2 * lx;
            frame.height = height - 2 * lx;

            _window_width = width;
            _window_height = height;
            apply_selection_effect();
        }
        #endregion
        #region dispose
        public override void dispose()
        {

            // The popup viewport belongs to this window, so it is disposed here with the frame.
            frame.dispose();
            if (popup_viewport != null) { popup_viewport.dispose(); }
            base.dispose();
        }
        #endregion
        #region padding
        /// <summary>
        /// Reads always give standard_padding (4), whatever was assigned. Writes only reach the
        /// base property.
        /// </summary>
        public override int padding { get { return standard_padding; } set { base.padding = value; } }
        #endregion
        #region standard_padding
        internal override int standard_padding { get { return 4; } }
        #endregion

        #region setup
        /// <summary>
        /// The order matters. Old controls are cleared before new ones are built, and padding and
        /// contents are set up before refresh draws into them. activate(true) only has an effect
        /// when the window isn't already active.
        /// </summary>
        public virtual void setup(object ext = null)
        {
            this.ext = ext;
            has_viewport_contents = false;
            // Clearing first keeps a rebuild from adding a second copy of every control.
            frame.clear(null);

           last_selected_control = null;
            
                make_controls_list(ext);
                after_make_controls_list();
            _invalid = false;
            update_padding();
            create_contents(); // refresh contents and frame
            refresh();
            activate(true);
        }

        /// <summary>
        /// The default int.MinValue is the same key the tab order gives to non-Control nodes, so
        /// untagged controls sort first.
        /// </summary>
        internal void add_control(Control control, int tab_index = int.MinValue)
        {
            if (control.uses_special_viewport) { has_viewport_contents = true; }
            last_added_control = control;
            control.tab_index = tab_index;
            frame.add_child(control);
        }

        internal void remove_control(Control control)
        {
            frame.remove_child(control, false);
            if (last_added_control == control)
            {
                last_added_control = null;
            }
        }
        /// <summary>
        /// Hook that runs after the controls are built and before padding, contents and drawing are
        /// set up.
        /// </summary>
        protected virtual void after_make_controls_list() { }
        #endregion
        #region hide/show
        public override void hide()
        {
            // The snapshot is only taken while visible, so a second hide doesn't overwrite it with
            // all-false values.
            if (visible)
            {
                _visible_saved = new List<bool>();
                foreach(Control each in frame.Flatten(null))
                {
                    _visible_saved.Add(each.visible);
                    each.visible = false;
                }
            }
            
            dispose_particles(false);
            base.hide(); 
            
        }

        public override void show()
        {
            // Values are popped from the front as the tree is walked. If the tree gained controls
            // since hide, the extra ones keep their current visibility once the list runs out.
            if (!visible && _visible_saved != null)
            {
                foreach(Control each in frame.Flatten(null))
                {
                    if(_visible_saved.Count == 0) { break; }
                    each.visible = _visible_saved[0];
                    _visible_saved.RemoveAt(0);
                }
            }
            base.show(); 
        }
        #endregion
        #region popup
       

        /// <summary>
        /// Each window is added to popup_windows_rpg and placed 2 above this window. It shares this
        /// window's viewport, or a lazily created popup viewport over the same rectangle when
        /// special-viewport controls exist. With no viewport here, the popup's viewport is left as
        /// it is.
        /// </summary>
        public virtual void show_popups(params Window_Base[] windows)
        {
            popup_windows_rpg = popup_windows_rpg ?? new List<Window_Base>();
            foreach(Window_Base window in windows)
            {
                popup_windows_rpg.Add(window);
                if(viewport != null)
                {
                    if (has_viewport_contents)
                    {
                        if(popup_viewport == null || popup_viewport.disposed)
                        {
                            popup_viewport = new Drawing.Viewport("POP_" + viewport.name, viewport.rect);
                            if (viewport.zoom != 1)
                            {
                                popup_viewport.zoom = viewport.zoom;
                                popup_viewport.update_draw_transform();
                            }
                            popup_viewport.z = viewport.z + 2;
                        }
                        
                        window.viewport = popup_viewport;
                    }
                    else
                    {
                        window.viewport = viewport;
                    }
                }
                window.z = z + 2;
                var saved = window.active;
                window.active = false;
                // One update with active forced off lets the popup lay itself out without also
                // processing input on this call. Its own active state is restored afterwards.
                window.update();
                window.active = saved;
                window.selected = true;
                // Deactivating this window makes later commands go to the popup.
                deactivate();
            }
        }
        private Drawing.Viewport popup_viewport;
        public virtual void show_popup(Window_DB_Popup window)
        {
            // The popup viewport is reused until disposed. Without a viewport here, it is named
            // POP_NULL and placed relative to this window's z. Unlike show_popups, zoom is copied
            // on every call.
            popup_window = window;

            if (has_viewport_contents)
            {
                if(popup_viewport == null || popup_viewport.disposed)
                {
                    if(viewport != null)
                    {
                        popup_viewport = new Drawing.Viewport("POP_" + viewport.name, viewport.rect);
                        popup_viewport.z = viewport.z + popup_delta_z;
                    }
                    else
                    {
                        popup_viewport = new Drawing.Viewport("POP_NULL");
                        popup_viewport.z = z + popup_delta_z;
                    }
                }
                if(viewport != null && viewport.zoom != 1)
                {
                    popup_viewport.zoom = viewport.zoom;
                    popup_viewport.update_draw_transform();
                }
                window.viewport = popup_viewport;
            }
            else
            {
                window.viewport = viewport;
            }
            window.parent = this;
            window.z = z + popup_delta_z;
            // parent is set before center so the popup can be placed, and the popup is then made
            // the selected window for this player.
            window.center();
            
            var saved = window.active;
            window.active = false;
            window.update();
            window.active = saved;
            deactivate();
            WindowManager.Select(player_index, window);
            // The popup's tab_pressed moves focus forward into its controls.
            window.tab_pressed(false);
            
        }

        public virtual void dismiss_popup(Window_DB_Popup window)
        {
            // Only the current popup can be dismissed. Any other window passed in is ignored.
            if (popup_window == null) { return; }
            if (popup_window != window) { return; }
            // dismiss the current popup window
            var reselect = popup_window._is_selected;
            // update_close is pumped synchronously until the closing animation ends, so the popup
            // is hidden and disposed in the same call.
            while(popup_window.closing)
            {
                popup_window.update_close();
            }
            popup_window.hide();
            popup_window.dispose();
            popup_window = null;
            // Text entry is turned off so keystrokes meant for a popup text field don't carry
            // over.
            InputManager.InsertingText = false;
            if (!disposed)
            {
                activate(reselect);
            }


        }
        protected override void on_back_filename_changed(string new_filename, int player_index)
        {
            base.on_back_filename_changed(new_filename, player_index);
            // This can run before initialize has created the frame.
            if(frame != null)
            {
                frame.Invalidate(false);
            }
        }
        public void dismiss_popups_rpg(params Window_Base[] wins)
        {
            if(popup_windows_rpg == null) { return; }
            // With no arguments every popup is dismissed. A copy is iterated because entries are
            // removed from the list inside the loop.
            if(wins == null || wins.Count() == 0)
            {
                wins = popup_windows_rpg.ToArray();
            }
            foreach (var window in wins)
            {
                if(window != null)
                {
                    // The loop stops at the first window that isn't in the list. Later windows
                    // stay open and this window isn't reactivated.
                    if (!popup_windows_rpg.Contains(window)) { return; }
                    window.dispose();
                    popup_windows_rpg.Remove(window);
                }
            }
            // The last popup closing sets the list to null and reactivates this window with its
            // previous selection.
            if(popup_windows_rpg.Count == 0)
            {
                popup_windows_rpg = null;
                activate(true);
            }
        }

        public bool popup_selected { get {
                // True when popup_window exists and it, or a popup nested under it, is selected.
                // Otherwise the result is whether any general popup is active, and false when
                // there are none.
                return !(popup_window == null || (!popup_window.selected && !popup_window.popup_selected))
                        ? true
                        : popup_windows_rpg != null ?
                            popup_windows_rpg.Any(x => x.active)
                        : false;
            } }
        #endregion
        #region refresh
        public override void refresh()
        {
            base.refresh();
            // The frame is invalidated before it is drawn, so controls whose callbacks draw only
            // when invalid repaint as well.
            contents.clear(true); // clear the back contents, but not the selection rect contents
            frame.Invalidate(false); // for control callbacks that depend on a refresh
            draw_all_items(); // draw frame
        }

        private void draw_all_items()
        {
            var rect = new Base.Rect(frame.rectangle);
            // Gives a worked example of the offset: a frame at (6, 6) with padding 4 is drawn at
            // (2, 2) in contents.
            rect.Offset(-padding, -padding); // compensate for shift in frame
                
            frame.Draw(rect); 
        }


        protected abstract void make_controls_list(object ext); // DO NOT CALL! USE setup(ianything)

        #endregion
        #region update
        public override void update()
        {
            // Steps run in this order: frame update, full rebuild if invalid, redraw, recalibrate,
            // popups, then input.
            base.update();
            if (!visible) { return; } // no point updating if this control is invisible
             
            frame.update();
            // A full rebuild wraps setup in save_state and restore_state so subclasses can keep
            // things such as the cursor position. Returning here skips input handling for this
            // update.
            if (_invalid)
            {
                save_state();
                cursor_rect.empty();
                setup(ext);
                restore_state();
                _invalid = false;
                return;
            }

            if(frame.invalid || frame.child_invalid) // this also invokes drawing for callbacks
            {
                draw_all_items();
            }
            if(control_calibration_lost) { recalibrate_controls(); control_calibration_lost = false; }
            if(popup_window != null) { popup_window.update(); }
            if(popup_windows_rpg != null)
            {
                

                 // Updating a popup can dismiss popups, so the list is indexed afresh each time,
                 // ElementAtOrDefault tolerates a shorter list, and a null list ends the update.
                 for (var i = 0; i < popup_windows_rpg.Count; i++)
                 {
                    var window = popup_windows_rpg.ElementAtOrDefault(i);
                    if (window != null && !window.disposed)
                    {
                        window.update();
                    }
                   
                    // for some reason popup_windows_rpg was set to null during the 2nd update
                    if (popup_windows_rpg == null) { return; }
                 }
                
            }
            if(!active) { return; } // if this window is inactive do not process touches, input, etc.
            #region touch states
            if(InputManager.touch_interaction_ui)
            {
                hover_rect.empty();
                // detect if we have touches
                if(InputManager.direct_mouse_touch_interaction && InputManager.has_touches && player_index == 0)
                {
                    // Screen rectangle of the contents. For contents at (10, 10) in a viewport at
                    // (100, 50), a touch at (150, 120) with ox 0 and oy 20 becomes the content
                    // point (40, 80).
                    var cont = new Base.Rect((int)contents_pos.X, (int)contents_pos.Y, contents_width, contents_height);
                    if(viewport != null)
                    {
                        cont.Offset(viewport.rect.X, viewport.rect.Y); // note: viewport has pos at top-left
                    }
                    var t = InputManager.keyPress(Keys.LeftShift);
                    // check if any of the touch locations lie within our window definitions
                    foreach (var touch in InputManager.game_space_touches)
                    {
                        var pos = touch.Position;
                        if(viewport != null && viewport.zoom != 1)
                        {
                            // undo viewport's draw transform to restore draw position
                            pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
                        }
                        var touch_pos = new Microsoft.Xna.Framework.Point((int)pos.X - cont.x + ox, (int)pos.Y - cont.y + oy);


                        switch(touch.State)
                        {
                            case TouchLocationState.Pressed:
                                // Presses outside the contents are ignored. Inside, stale pressed
                                // controls are cleared before the frame handles the new press.
                                if(touch_pos.Y < 0 || touch_pos.X < 0 || touch_pos.X > cont.width || touch_pos.Y > cont.height) { continue; }
                                Control.pressed_controls.Clear();

                                frame.on_mousedown(touch_pos);
                                break;
                            case TouchLocationState.Released:
                                // A release inside the contents selects this window first. When a
                                // control handles the click, this player's input is paused through
                                // InputManager.sleep with 2.
                                if(touch_pos.X < 0 || touch_pos.Y < 0 || touch_pos.X > cont.width || touch_pos.Y > cont.height) { continue; }
                                WindowManager.Select(player_index, this);
                                var c = frame.on_click(touch_pos);
                                if(c)
                                {
                                    InputManager.sleep(player_index, 2);
                                }
                                break;
                            // Moves and any other state are sent as hovers with no bounds check.
                            // The flag is false only for the Invalid state.
                            default:
                            case TouchLocationState.Moved:
                                frame.on_hover(touch_pos, touch.State != TouchLocationState.Invalid);
                                break;
                        }
                    }
                }
            }
            #endregion
             
        }

        /// <summary>
        /// Hook called right after the rebuild in update. It is empty here.
        /// </summary>
        internal virtual void restore_state()
        {
            
        }

        /// <summary>
        /// Hook called right before the rebuild in update. It is empty here.
        /// </summary>
        internal virtual void save_state()
        {
            
        }

        /// <summary>
        /// The rebuild is deferred to the next visible update. The frame is invalidated now as
        /// well.
        /// </summary>
        public virtual void Invalidate()
        {
            _invalid = true;
            frame.Invalidate(false);
        }
        #endregion
        #region selected properties  

        public event Action activated;
        public event Action deactivated;

        public override bool active
        {
            get
            {
                return base.active;
            }
            set
            {
                // Any deactivation drops particles. The cursor alpha is refreshed on every
                // assignment.
                base.active = value;
                if (!base.active)
                {
                    dispose_particles(false);
                }
                refresh_cursor_alpha();
            }
        }

        public override void activate(bool select = true)
        {
            // Only an inactive-to-active change raises activated and restores the last selected
            // control, so repeated calls do nothing.
            if (!active)
            {
                base.activate(select);
                if (activated != null) { activated(); }
                // reselect last selected control
                if (select && last_selected_control != null && !last_selected_control.disposed)
                {
                    Control.ForceSelect(player_index, last_selected_control, true);
                }
            }
        }

        public override void deactivate()
        {
            // Like activate, this acts only on a change, so deactivated fires once.
            if (!active) { return; }
            base.deactivate();
                if (deactivated != null) { deactivated(); }
                apply_selection_effect();
        }

        #endregion
        #region selected functions
        public virtual void delete_pressed()
        {
            // Command routing: an inactive window forwards only to popup_window, never to the
            // general popups. An active window hands the command to its *_when_active override.
            if (!active)
            {
                if (popup_window != null) { popup_window.delete_pressed(); }
                return;
            }
            delete_pressed_when_active();
        }

        protected virtual void delete_pressed_when_active()
        {
            // Does nothing when no subcontrol implements ICutCopyPasteEditDelete.
            var interface_control = (ICutCopyPasteEditDelete)frame.subcontrol_with_interface(typeof(ICutCopyPasteEditDelete));
            if (interface_control != null) { interface_control.delete(); }
        }

        public virtual void edit_pressed()
        {
            if (!active)
            {
                if (popup_window != null) { popup_window.edit_pressed(); }
                return;
            }
            edit_pressed_when_active();
        }

        protected virtual void edit_pressed_when_active()
        {
            var interface_control = (ICutCopyPasteEditDelete)frame.subcontrol_with_interface(typeof(ICutCopyPasteEditDelete));
            if (interface_control != null) { interface_control.edit(); }
            // Invoked after the control's edit, and even when no such control exists.
            handle_edit_pressed?.Invoke();
        }

        protected Action handle_edit_pressed; // allows RPG editor, etc. to replace the functionality of this event to go to the window edited

        /// <summary>
        /// Returns the cut data, or null when nothing handled the command.
        /// </summary>
        public virtual object cut_pressed()
        {
            if (!active)
            {
                if (popup_window != null) { return popup_window.cut_pressed(); }
                return null;
            }
            return cut_pressed_when_active();
        }
        /// <summary>
        /// Lets controls added below the frame, not only through add_control, turn on the popup
        /// viewport.
        /// </summary>
        internal void sub_control_added(Control sub_control)
        {
            if (sub_control.uses_special_viewport) { has_viewport_contents = true; }
        }
        protected virtual object cut_pressed_when_active()
        {
            var interface_control = (ICutCopyPasteEditDelete)frame.subcontrol_with_interface(typeof(ICutCopyPasteEditDelete));
            if (interface_control != null) { return interface_control.cut(); }
            return null;
        }

        public virtual object copy_pressed()
        {
            if (!active)
            {
                if (popup_window != null) { return popup_window.copy_pressed(); }
                return null;
            }
            return copy_pressed_when_active();
        }

        protected virtual object copy_pressed_when_active()
        {
            var interface_control = (ICutCopyPasteEditDelete)frame.subcontrol_with_interface(typeof(ICutCopyPasteEditDelete));
            if (interface_control != null) { return interface_control.copy(); }
            return null;
        }

        public virtual void paste_pressed(object clipboard)
        {
            if (!active)
            {
                if (popup_window != null) { popup_window.paste_pressed(clipboard); }
                return;
            }
            paste_pressed_when_active(clipboard);
        }

        protected virtual void paste_pressed_when_active(object clipboard)
        {
            var interface_control = (ICutCopyPasteEditDelete)frame.subcontrol_with_interface(typeof(ICutCopyPasteEditDelete));
            if (interface_control != null) { interface_control.paste(clipboard); }
        }

        public void select_all_pressed() {
            if (!active)
            {
                if (popup_window != null) { popup_window.select_all_pressed(); }
                return;
            }
            select_all_pressed_when_active();
        }

        protected virtual void select_all_pressed_when_active() {
            var interface_control = (IMultiSelectable)frame.subcontrol_with_interface(typeof(IMultiSelectable));
            if (interface_control != null) { interface_control.selectAll(); }
        }

        public void tab_pressed(bool backward = false)
        {
            if (!active)
            {
                if(popup_window != null) { popup_window.tab_pressed(backward); }
                return;
            }
            tab_pressed_when_active(backward);
        }

        protected virtual void tab_pressed_when_active(bool backward) {
            //select the next/previous control
            //1. flatten tree, 2. filter Control types, 3. order by tab_index 4. find current in this array index
            Control selected = Control.selected_control(player_index);

            // Non-Control nodes get the key int.MinValue. Only selectable controls stay in the
            // ring.
            var all_controls = frame.Flatten(n => (n as Control)?.tab_index ?? int.MinValue)
                                    .Select(x => x as Control)
                                    .Where(x => x != null && x.selectable) // not all controls are selectable, e.g. pictures! and disabled controls shouldn't be either
                                    .ToArray();
            // A selection outside this window starts the search from the frame. Since the frame is
            // normally not in the ring, j becomes -1 and forward tab lands on index 0.
            if(selected == null || selected.window != this)
            {
                selected = frame;
            }
            var i = 0;
            do {
                if(all_controls.Length != 0)
                {
                    var j = all_controls.FindIndex(selected);
                    if (j < 0) { j = -1; } // since we are moving this should never be -1!
                    // The index wraps as a ring: with 3 controls, forward from 2 gives (2+3+1)%3 =
                    // 0, and backward from 0 gives (0+3-1)%3 = 2.
                    j = (j + all_controls.Length + (backward ? -1 : 1)) % all_controls.Length; // negative indexes need to be adjusted due to how it works (expected of a ring buffer).
                    selected = all_controls[j];
                }
                i++; // guard to prevent infinite loop
                
            } while(i < all_controls.Length + 1 && (!selected.selectable || !selected.active)); // prevent skipping unselectable controls

            Control.ForceSelect(player_index, selected, true);
        }

        public virtual void cursor_up(bool wrap, bool shift_down = false) {
            // Calls on a disposed window throw rather than being ignored. Rumble or notification
            // fires only when the move is handled here, not when it is forwarded.
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor up
            if (!active)
            {
                if (popup_window != null) { popup_window.cursor_up(wrap, shift_down); }
                return;
            }
            cursor_up_when_active(wrap, shift_down);
            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
        }

        protected virtual void cursor_up_when_active(bool wrap, bool shift_down) {

            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));
            if (selected == null) { return; } // no control is IMovableCursor bound

            // A disposed target, or one with no owner window, throws so a broken tree isn't
            // silently navigated.
            if (selected is Control control)
            {
                if(control.disposed) { throw new InvalidOperationException("the selected control is disposed"); }
                if(control.window == null) { throw new InvalidOperationException("the owner window of this control is null"); }
            }
            selected.cursor_up(wrap, shift_down);
        }

        public virtual void cursor_down(bool wrap, bool shift_down = false) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor down
            if (!active)
            {
                if (popup_window != null) { popup_window.cursor_down(wrap, shift_down); }
                return;
            }
            cursor_down_when_active(wrap, shift_down);
            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
        }

        protected virtual void cursor_down_when_active(bool wrap, bool shift_down) {

            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));

            if (selected == null) { return; } // no control is IMovableCursor bound
            if (selected is Control control)
            {
                if (control.disposed) { throw new InvalidOperationException("the selected control is disposed"); }
                if (control.window == null) { throw new InvalidOperationException("the owner window of this control is null"); }
            }
            selected.cursor_down(wrap, shift_down);
        }

        public virtual void cursor_left(bool wrap, bool shift_down = false) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor left
            if (!active)
            {
                if (popup_window != null) { popup_window.cursor_left(wrap, shift_down); }
                return;
            }
            cursor_left_when_active(wrap, shift_down);

            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
        }

        protected virtual void cursor_left_when_active(bool wrap, bool shift_down) {

            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));

            if (selected == null) { return; } // no control is IMovableCursor bound

            if (selected is Control control)
            {
                if (control.disposed) { throw new InvalidOperationException("the selected control is disposed"); }
                if (control.window == null) { throw new InvalidOperationException("the owner window of this control is null"); }
            }

            selected.cursor_left(wrap, shift_down);
        }

        public virtual void cursor_right(bool wrap, bool shift_down = false) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor right
            if (!active)
            {
                if (popup_window != null) { popup_window.cursor_right(wrap, shift_down); }
                return;
            }
            cursor_right_when_active(wrap, shift_down);

            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
        }

        protected virtual void cursor_right_when_active(bool wrap, bool shift_down) {

            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));

            if (selected == null) { return; } // no control is IMovableCursor bound

            if (selected is Control control)
            {
                if (control.disposed) { throw new InvalidOperationException("the selected control is disposed"); }
                if (control.window == null) { throw new InvalidOperationException("the owner window of this control is null"); }
            }
            
            selected.cursor_right(wrap, shift_down);
        }

        /// <summary>
        /// Returns whether the target handled the page move. The result is false when there is no
        /// target or popup.
        /// </summary>
        public virtual bool cursor_pageup(bool shift_down) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor up one page
            if (!active)
            {
                return popup_window?.cursor_pageup(shift_down) ?? false;
            }

            return cursor_pageup_when_active(shift_down);
        }

        protected virtual bool cursor_pageup_when_active(bool shift_down)
        {
            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));
            if (selected == null) { return false; } // no control is IMovableCursor bound

            return selected.cursor_pageup(shift_down);
        }
        
        public virtual bool cursor_pagedown(bool shift_down) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor down one page
            if (!active)
            {
                return popup_window?.cursor_pagedown(shift_down) ?? false;
            }

            return cursor_pagedown_when_active(shift_down);
        }

        protected virtual bool cursor_pagedown_when_active(bool shift_down)
        {
            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));
            if (selected == null) { return false; } // no control is IMovableCursor bound

            return selected.cursor_pagedown(shift_down);
        }

        /// <summary>
        /// Unlike the arrow moves, end and home don't notify and don't check the target control.
        /// </summary>
        public virtual void cursor_end(bool shift_down) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor to the very end
            if (!active)
            {
                if(popup_window != null) { popup_window.cursor_end(shift_down); }
                return;
            }

            cursor_end_when_active(shift_down);
        }

        protected virtual void cursor_end_when_active(bool shift_down)
        {
            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));
            if (selected != null) { selected.cursor_end(shift_down); }
        }

        public virtual void cursor_home(bool shift_down) {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //move the selection cursor to the very beginning (top if vertical)
            if (!active)
            {
                if (popup_window != null) { popup_window.cursor_home(shift_down); }
                return;
            }
            cursor_home_when_active(shift_down);
        }

        protected virtual void cursor_home_when_active(bool shift_down)
        {
            var selected = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor));
            if (selected != null) { selected.cursor_home(shift_down); }
        }

        public virtual bool on_cancel_pressed() {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //handles the cancel button press on the window.  e.g., CANCEL/BACK... whichever. Anything's a button.
            if (!active)
            {
                // An inactive window offers cancel to popup_window first. Otherwise the first
                // general popup that is a Window_Selectable with cancel enabled processes it, and
                // true is returned.
                if (popup_window != null) { return popup_window.on_cancel_pressed(); }
                if (popup_windows_rpg != null)
                {
                    foreach(var win in popup_windows_rpg)
                    {
                        var win1 = win as Window_Selectable;
                        if(win1 != null)
                        {
                            if(win1.cancel_enabled == true)
                            {
                                win1.process_cancel();
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            return on_cancel_pressed_when_active();
        }

        protected virtual bool on_cancel_pressed_when_active()
        {
            return active ? frame.on_cancel_pressed() : false;
        }
        
        public virtual bool on_accept_pressed() {
            if(disposed) { throw new InvalidOperationException("the window is disposed"); }
            //handles the accept button press on the window.  e.g., OK/ACCEPT/CONFIRM... whichever. Anything's a button.
            if (!active)
            {
                // Same order as cancel: popup_window first, then the first Window_Selectable popup
                // with ok enabled.
                if (popup_window != null) { return popup_window.on_accept_pressed(); }
                if (popup_windows_rpg != null)
                {
                    foreach (var win in popup_windows_rpg)
                    {
                        var win1 = win as Window_Selectable;
                        if (win1 != null)
                        {
                            if (win1.ok_enabled == true)
                            {
                                win1.process_ok();
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            return on_accept_pressed_when_active();
        }

        protected virtual bool on_accept_pressed_when_active()
        {
            return active ? frame.on_accept_pressed() : false;
        }

        #endregion
        #region recalibrate controls
        public void recalibrate_controls()
        {
            frame.recalibrate();
        }
        #endregion
        #region sorting value
        public override int sorting_z
        {
            get
            {
                // With a popup open, the value is one above the popup's own sorting_z, which
                // follows nested popups. A popup at z 7 with nothing nested gives 8. Otherwise the
                // value is z.
                return popup_window?.sorting_z + 1 ?? z;
            }
        }
        #endregion

        /// <summary>
        /// Default hook that does nothing. Subclasses can override it to pick a selection from a
        /// point and direction.
        /// </summary>
        public virtual void process_selection_from(Microsoft.Xna.Framework.Vector2 center, Microsoft.Xna.Framework.Vector2 direction, float delta)
        {
            
        }
    }
}
