/*
 * Forms the base of a tree of window controls: each control keeps a rectangle relative to its
 * parent, clamped so it stays inside the parent's inner area, and routes accept, cancel,
 * mouse-down, hover and click input down through its children in local coordinates. Selection is
 * global per player and runs in two steps: Select or on_click records a candidate, then
 * Finalize_select commits it, flips the selected flags and moves the window's cursor rectangle.
 * Redrawing is driven by invalid and child_invalid flags set through Invalidate and cleared by
 * DrawInternal, which paints dirty children into window.contents and records each control's global
 * rectangle. Code that needs a screen position (cursor rectangles, hover rectangles, drag
 * coordinates) reads that recorded rectangle, so it reflects the last draw pass. Grid layout
 * (distribute), dragging via the static dragging_on_control and timed hover hints are built on the
 * same tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Every child in children is cast to Control without a type check in most loops, so the tree
    /// under a Control is expected to hold only Controls.
    /// </summary>
    public abstract class Control : TreeNode
    {
        /// <summary>
        /// Horizontal text alignment, passed as int to the draw_text "padding"/"align" argument,
        /// which multiplies the centring offset: 0 left, 1 centre, 2 right.
        /// </summary>
        public enum AlignmentEnum { Left = 0, Center = 1, Right = 2 }

        /// <summary>
        /// Read through uses_special_viewport, which also reports true when any descendant sets it.
        /// </summary>
        protected bool _uses_special_viewport = false;
        /// <summary>
        /// Current selection per player index; both arrays have four slots, so player indexes 0 to
        /// 3 are the only valid ones.
        /// </summary>
        static private Control[] _selected_control = new Control[4];
        /// <summary>
        /// Previous selection per player, recorded by Finalize_select and used by reselect_last to
        /// restore it.
        /// </summary>
        static private Control[] _last_selected_control = new Control[4];
        /// <summary>
        /// Shared by all players: Select writes it and the next Finalize_select for whichever
        /// player index commits or discards it.
        /// </summary>
        static private Control selected_control_candidate = null;
        /// <summary>
        /// The three fixed flags are read by distribute: a fixed side keeps its current size, and a
        /// fixed aspect ratio scales the control to fit its grid cell instead.
        /// </summary>
        internal bool fixed_width = false;
        internal bool fixed_height = false;
        internal bool fixed_aspect_ratio = false;
        /// <summary>
        /// Added to the window's controls_cursor_size_boost and applied on every side when the
        /// cursor or hover rectangle is drawn around this control.
        /// </summary>
        public int cursor_size_boost = 0;
        public object tag;
        /// <summary>
        /// When true, on_click only runs the clicked handler if an earlier on_mousedown put this
        /// control into pressed_controls.
        /// </summary>
        public bool requires_pressed_for_click = false;
        /// <summary>
        /// The control currently being dragged; set in on_hover on a press and cleared by
        /// static_update when the press ends or the control has been disposed.
        /// </summary>
        public static Control dragging_on_control = null;
        public static List<Control> pressed_controls = new List<Control>();
        /// <summary>
        /// Set by dispose so static_update can drop a drag whose control no longer exists.
        /// </summary>
        internal bool disposed = false;

        public virtual bool visible { get; set; } = true;
        public bool uses_special_viewport => _uses_special_viewport || sub_controls.Any(c => c.uses_special_viewport);
        internal bool fixed_size
        {
            set
            {
                fixed_width = value;
                fixed_height = value;
            }
        }
        /// <summary>
        /// Starts as large as an int allows, so an unparented control is effectively unbounded
        /// until the parent setter clamps it.
        /// </summary>
        private Rectangle _rectangle = new Rectangle(0, 0, int.MaxValue, int.MaxValue);
        /// <summary>
        /// invalid means this control must be cleared and redrawn; child_invalid means only
        /// something below it needs drawing.
        /// </summary>
        internal bool invalid = true;
        internal bool child_invalid = true;

        private bool _active = true;
        private Window_DB_Base _window;

        protected static readonly PELRILOR.Base.Color standard_back_color = new PELRILOR.Base.Color(0.0f, 0.0f, 0.0f, 64.0f);
        protected static readonly PELRILOR.Base.Color standard_select_color = new PELRILOR.Base.Color(36.0f, 60.0f, 36.0f, 64.0f);
        protected static readonly PELRILOR.Base.Color standard_select2_color = new PELRILOR.Base.Color(32.0f, 64.0f, 54.0f, 64.0f);
        protected static readonly PELRILOR.Base.Color standard_border_color = new PELRILOR.Base.Color(64.0f, 64.0f, 64.0f, 64.0f);

        /// <summary>
        /// Width of the hovered or selected box gets this base and the control-level boost; the
        /// default 6 is local to subclasses.
        /// </summary>
        protected int lx = 6; // 行開始位置
        protected int line_height = GraphicSettings.default_line_height;

        /// <summary>
        /// When set, replaces the drawn global rectangle as the area the cursor and hover
        /// rectangles surround.
        /// </summary>
        public PELRILOR.Base.Rect selection_rect = null;
        /// <summary>
        /// When set, replaces rectangle for hit-testing in on_click and on_hover; it uses the same
        /// parent-local coordinates as rectangle.
        /// </summary>
        public PELRILOR.Base.Rect touch_rectangle = null;
        public bool _selected = false;
        public static bool last_finalized_forced = false;
        public bool _hovered = false;
        /// <summary>
        /// int.MinValue marks an unassigned tab index; add_child then hands out sub_last_tab_index
        /// values in the order children are added.
        /// </summary>
        public int tab_index = int.MinValue;
        public int sub_last_tab_index = 0;
        public bool overlapping = false;
        public event EventHandler<EventClickArgs> clicked_handler;
        public event Func<Point, bool> mousedown;
        public event Func<Point, bool, bool> hover; // second param is whether the control is being pressed (pressed cursor shown), TAKES PRIORITY!, will make the control be the node in the tree which may receive press input (because clicks will always go to the node with the selection state)
        public event Func<bool> accept_pressed;
        /// <summary>
        /// 戻るキーとか、キャンセルボタンが実装されているゲームパッドのキャンセルボタンを押したときとか
        /// 次に影響しないように注意！　return true しないと、ウィンドウを消してしまう。
        /// </summary>
        public event Func<bool> cancel_pressed;
        public event EventHandler selected_changed;
        public event EventHandler hovered_changed;
        private int opacity_hint = 164;
        /// <summary>
        /// Resets the input and notification events so a subclass can rebind them without the old
        /// subscribers still firing.
        /// </summary>
        protected void ClearHandlers()
        {
            clicked_handler = null;
            mousedown = null;
            hover = null;
            accept_pressed = null;
            selected_changed = null;
            hovered_changed = null;
        }

        /// <summary>
        /// Setting it propagates the same value to every descendant, each of which invalidates
        /// itself, so a whole subtree is redrawn when it is enabled or disabled.
        /// </summary>
        public bool active
        {
            get => _active;
            set
            {
                _active = value;
                foreach (var c in children)
                {
                    (c as Control).active = _active;
                }
                Invalidate();
            }
        }
        public Rectangle rectangle => _rectangle;
        /// <summary>
        /// With a Control parent the value is raised to at least the parent's inner_offset, and the
        /// parent is invalidated only when the stored value actually changes.
        /// </summary>
        public virtual int x
        {
            get => _rectangle.X;
            set
            {
                if (parent is Control)
                {
                    var v = Math.Max(value, (parent as Control).inner_offset);
                    if (v != _rectangle.X)
                    {
                        _rectangle.X = v;
                        (parent as Control).Invalidate();
                    }
                }
                else
                {
                    _rectangle.X = value;
                }
            }
        }
        /// <summary>
        /// Throws for an index outside 0 to 3; returns null when nothing is selected for that
        /// player.
        /// </summary>
        static public Control selected_control(int player_index)
        {
            return _selected_control[player_index];
        }

        /// <summary>
        /// Sums the x offsets of every ancestor up to the root, which adds the window position;
        /// e.g. x 10 inside a parent at 20 whose root is in a window at 100 gives 130.
        /// </summary>
        public virtual int x_in_viewport => x + (parent != null ? (parent as Control).x_in_viewport : window.x);
        public virtual int y_in_viewport => y + (parent != null ? (parent as Control).y_in_viewport : window.y);
        /// <summary>
        /// Commits a selection at once instead of waiting for the next Finalize_select; it selects
        /// the first selectable control among those Flatten yields for new_control (keyed by
        /// tab_index), or new_control itself if none is selectable.
        /// </summary>
        static public void ForceSelect(int pindex, Control new_control, bool trigger_selection_changed = true)
        {
            if (new_control == null) throw new ArgumentNullException(nameof(Control));
            var last_selectable_node = new_control.Flatten(x => (x as Control)?.tab_index ?? int.MinValue).Select(x => x as Control).Where(x => x != null).FirstOrDefault(x => x.selectable) ?? new_control;
            selected_control_candidate = last_selectable_node;
            // Cleared first so the Finalize_select call just below is not swallowed by a previous
            // forced selection.
            last_finalized_forced = false;
            Finalize_select(pindex, selection_done: true, trigger_selection_changed: trigger_selection_changed);
            // Set after committing so the next Finalize_select returns early once; an ordinary
            // finalize later in the same input pass cannot undo the forced choice.
            last_finalized_forced = true;
        }
        /// <summary>
        /// Restores the previous selection through ForceSelect without raising selected_changed on
        /// either control.
        /// </summary>
        static public void reselect_last(int player_index)
        {
            if (_last_selected_control[player_index] != null)
                ForceSelect(player_index, _last_selected_control[player_index], trigger_selection_changed: false);
        }
        /// <summary>
        /// override_control skips the rule that keeps a non-deselectable selection, so a null
        /// candidate clears the player's selection; the old control's flag is cleared without
        /// events.
        /// </summary>
        static public void UnSelect(int pindex = 0)
        {
            last_finalized_forced = false;
            selected_control_candidate = null;
            Finalize_select(pindex, selection_done: true, trigger_selection_changed: false, override_control: true);
        }
        /// <summary>
        /// Only records the candidate; nothing changes until Finalize_select runs with
        /// selection_done true.
        /// </summary>
        static public void Select(Control new_control)
        {
            selected_control_candidate = new_control;
        }
        /// <summary>
        /// Commits selected_control_candidate for player pindex, swapping the selected flags and
        /// the window cursor rectangle; trigger_selection_changed chooses between the property
        /// setters, which raise events, and the raw fields.
        /// </summary>
        static public void Finalize_select(int pindex, bool selection_done, bool trigger_selection_changed = true, bool override_control = false)
        {
            if (last_finalized_forced)
            {
                last_finalized_forced = false;
                return;
            }
            if(!selection_done) return;
            // Reselecting the current control is a no-op apart from dropping the candidate.
            if (selected_control_candidate == _selected_control[pindex])
            {
                selected_control_candidate = null;
                return;
            }
            if (!override_control)
            {
                // Without override, the switch is refused when the current selection is missing or
                // not deselectable and the candidate is missing or not selectable; e.g. a click on
                // empty space (null candidate) leaves a non-deselectable selection in place.
                if (_selected_control[pindex] == null || !_selected_control[pindex].deselectable)  // wenn der aktuell gesetzte nicht deselectable ist,
                {  // and the selected_control_candidate is not valid or deselectable either,
                    if (selected_control_candidate == null || !selected_control_candidate.selectable)
                    {  // keep the one we have in effect
                        return;
                    }
                }
            }

            // The outgoing control is remembered and unselected only if it still belongs to a
            // window.
            if (_selected_control[pindex] != null && _selected_control[pindex].window != null)
            {
                _last_selected_control[pindex] = _selected_control[pindex];
                // Events for the outgoing control fire only when a new control is actually taking
                // over; clearing to null uses the raw field.
                if (trigger_selection_changed && selected_control_candidate != null)
                {
                    _selected_control[pindex].selected = false;
                }
                else
                {
                    _selected_control[pindex]._selected = false;
                }
                _selected_control[pindex].window?.cursor_rect.empty();
            }
            // A candidate with no window is not selected; the player's selection becomes null
            // instead.
            if (selected_control_candidate != null && selected_control_candidate.window != null)
            {
                if (trigger_selection_changed)
                {
                    selected_control_candidate.selected = true;
                }
                else
                {
                    selected_control_candidate._selected = true;
                }
                _selected_control[pindex] = selected_control_candidate;
                if (_selected_control[pindex].window != null)
                {
                    // The window also remembers its own last selected control.
                    _selected_control[pindex].window.last_selected_control = _selected_control[pindex];
                }
                selected_control_candidate = null;
            }
            else
            {
                _selected_control[pindex] = null;
            }
        }
        /// <summary>
        /// Same clamping as x: at least the parent's inner_offset, and the parent is invalidated
        /// only on a change.
        /// </summary>
        public virtual int y
        {
            get => _rectangle.Y;
            set
            {
                if (parent is Control)
                {
                    var v = Math.Max(value, (parent as Control).inner_offset);
                    if (v != _rectangle.Y)
                    {
                        _rectangle.Y = v;
                        (parent as Control).Invalidate();
                    }
                }
                else
                {
                    _rectangle.Y = value;
                }
            }
        }

        /// <summary>
        /// A negative width is turned into a positive one by moving x left; e.g. x 50 and width -20
        /// become x 30 and width 20. With a Control parent the width is then capped at parent.width
        /// - x - parent.inner_offset, e.g. 200 - 50 - 6 = 144.
        /// </summary>
        public virtual int width
        {
            get => _rectangle.Width;
            set
            {
                if (value < 0)
                {
                    x += value;
                    value = -value;
                }
                if (parent is Control)
                {
                    var v = Math.Min(value, (parent as Control).width - x - (parent as Control).inner_offset);
                    if (v != _rectangle.Width)
                    {
                        _rectangle.Width = v;
                        (parent as Control).Invalidate();
                        // A shrinking control may now be narrower than its children's right edges,
                        // so they are clamped in turn.
                        refresh_width_for_children();
                    }
                }
                else
                {
                    if (value != _rectangle.Width)
                    {
                        _rectangle.Width = value;
                        refresh_width_for_children();
                    }
                }
            }
        }
        /// <summary>
        /// Advances the active drag: reads the screen press position, maps it into the dragged
        /// control's local coordinates and hands it to update_dragging; the call made when the
        /// press has ended still reaches update_dragging with pressing false before the drag is
        /// released.
        /// </summary>
        static public void static_update()
        {
            if (dragging_on_control != null)
            {
                if (dragging_on_control.disposed)
                {
                    dragging_on_control = null;
                }
                else
                {
                    var pressing = Input.InputManager.screen_press_pos(out var screen_pos);
                    var graphics_pos = PELRILOR.Drawing.Graphics.transformScreenToBufferSpace(screen_pos);
                    Point local_point = dragging_on_control.calc_local_position((int)graphics_pos.X, (int)graphics_pos.Y);
                    dragging_on_control.update_dragging(pressing, local_point);
                    if (!pressing)
                    {
                        dragging_on_control = null;
                    }
                }
            }
        }
        /// <summary>
        /// pposを基準とした、このコントロールのローカル座標系における点を取る
        /// </summary>
        internal Point calc_local_position(int screen_pos_x, int screen_pos_y)
        {
            // Maps a buffer-space point into this control's local space: subtract the window
            // contents origin (shifted by the viewport position), undo viewport zoom, add the
            // window scroll ox/oy and subtract the control's global rectangle from the last draw.
            if (window == null) return new Point();
            var viewport = window.viewport;
            var contents_rect = new PELRILOR.Base.Rect((int)window.contents_pos.X, (int)window.contents_pos.Y, window.contents_width, window.contents_height);
            if (viewport != null)
            {
                contents_rect.Offset(viewport.rect.X, viewport.rect.Y);
            }
            Vector2 transformed_screen_pos = new Vector2(screen_pos_x, screen_pos_y);
            // The inverse transform is applied only for a zoomed viewport; at zoom 1 the point is
            // used as is.
            if (viewport != null && viewport.zoom != 1)
            {
                transformed_screen_pos = Vector2.Transform(transformed_screen_pos, viewport.inverse_draw_transform);
            }
            // global_window_rect comes from the last DrawInternal pass, so before the first draw
            // the result is based on its default value.
            if (global_window_rect == null) return Point.Zero;
            var local_point = new Point((int)transformed_screen_pos.X - contents_rect.x + window.ox - global_window_rect.x,
                                        (int)transformed_screen_pos.Y - contents_rect.y + window.oy - global_window_rect.y);
            return local_point;
        }
        /// <summary>
        /// Only ever narrows children (Math.Min), writing the field directly so each child does not
        /// invalidate its parent again; recursion continues only under children whose width
        /// changed, and this control is invalidated once at the end.
        /// </summary>
        public void refresh_width_for_children()
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                // E.g. width 100, child x 30, inner_offset 6 gives at most 64 for that child.
                var v = Math.Min(c.width, width - c.x - inner_offset);
                if (c._rectangle.Width != v)
                {
                    c._rectangle.Width = v;
                    c.refresh_width_for_children();
                }
            }
            Invalidate();
        }
        /// <summary>
        /// Vertical twin of refresh_width_for_children with the same shrink-only rule.
        /// </summary>
        public void refresh_height_for_children()
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                var v = Math.Min(c.height, height - c.y - inner_offset);
                if (c._rectangle.Height != v)
                {
                    c._rectangle.Height = v;
                    c.refresh_height_for_children();
                }
            }
            Invalidate();
        }
        /// <summary>
        /// Same rules as width: a negative height moves y up, and with a Control parent the height
        /// is capped at parent.height - y - parent.inner_offset.
        /// </summary>
        public virtual int height
        {
            get => _rectangle.Height;
            set
            {
                if (value < 0)
                {
                    y = y + value;
                    value = -value;
                }
                if (parent is Control)
                {
                    var v = Math.Min(value, (parent as Control).height - y - (parent as Control).inner_offset);
                    if (v != _rectangle.Height)
                    {
                        _rectangle.Height = v;
                        (parent as Control).Invalidate();
                        refresh_height_for_children();
                    }
                }
                else
                {
                    if (value != _rectangle.Height)
                    {
                        _rectangle.Height = value;
                        refresh_height_for_children();
                    }
                }
            }
        }
        /// <summary>
        /// Position is set before size because the width and height setters cap against the new x
        /// and y.
        /// </summary>
        public void set_size(Rectangle size)
        {
            x = size.X;
            y = size.Y;
            width = size.Width;
            height = size.Height;
        }
        public int bottom { get => _rectangle.Bottom; }
        public int right { get => _rectangle.Right; }

        /// <summary>
        /// After reparenting, each coordinate is reassigned to itself so the setters clamp it
        /// against the new parent; the initial int.MaxValue size is cut down here.
        /// </summary>
        public override TreeNode parent
        {
            get => base.parent;
            set
            {
                base.parent = value;
                if ((Control)parent != null)
                {
                    x = x;
                    y = y;
                    width = width;
                    height = height;
                    _rectangle = new Rectangle(x, y, width, height);
                }
            }
        }
        /// <summary>
        /// Assigning a window propagates it to every descendant recursively.
        /// </summary>
        public virtual Window_DB_Base window
        {
            get => _window;
            set
            {
                _window = value;
                foreach (var child_ in children)
                {
                    (child_ as Control).window = window;
                }
            }
        }

        /// <summary>
        /// Margin inside this control that children may not enter; the x, y, width and height
        /// setters of children clamp against it.
        /// </summary>
        public virtual int inner_offset { get; protected set; } = 0;

        /// <summary>
        /// Reports true when this control or any descendant is selected, so every ancestor of the
        /// selected control also reads as selected; only Finalize_select sets it, and a change
        /// raises on_selection_changed.
        /// </summary>
        public bool selected
        {
            get
            {
                if (!_selected)
                {
                    return sub_controls.Any(x => x.selected);
                }
                return true;
            }
            private set
            {
                if (_selected != value)
                {
                    _selected = value;
                    on_selection_changed();
                }
            }
        }
        /// <summary>
        /// Changed by on_hover and cascade_hovered_off; a change raises hovered_changed.
        /// </summary>
        public bool hovered
        {
            get => _hovered;
            private set
            {
                if (_hovered != value)
                {
                    _hovered = value;
                    on_hovered_changed();
                }
            }
        }
        protected virtual void on_selection_changed()
        {
            selected_changed?.Invoke(this, EventArgs.Empty);
            update_cursor_rect_after_selection_change();
        }
        protected virtual void on_hovered_changed()
        {
            hovered_changed?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Surrounds the selection_rect, or else the last drawn global rectangle, with the cursor,
        /// grown by the combined boost on every side; e.g. rect (10,20,100,30) with boost 2 becomes
        /// (8,18,104,34). forced draws it even when the control is not selected.
        /// </summary>
        public virtual void update_cursor_rect_after_selection_change(bool forced = false)
        {
            // && binds tighter than ||, so forced alone is enough.
            if (selectable && selected || forced)
            {
                PELRILOR.Base.Rect r = selection_rect ?? global_window_rect;
                if (window != null && r != null)
                {
                    int boost = window.controls_cursor_size_boost + cursor_size_boost;
                    window.cursor_rect.set(r.x - boost, r.y - boost, r.width + 2 * boost, r.height + 2 * boost);
                }
            }
        }

        /// <summary>
        /// The window is told about the child before it is attached; the child then gets a tab
        /// index if it has none, inherits this control's active state and window, and marks this
        /// control child_invalid if it still needs drawing.
        /// </summary>
        internal void add_child(Control sub_control)
        {
            if (window != null)
            {
                window.sub_control_added(sub_control);
            }
            if (sub_control.tab_index == int.MinValue)
            {
                sub_control.tab_index = sub_last_tab_index++;
            }
            base.add_child(sub_control);
            if (sub_control.active != active)
            {
                sub_control.active = active;
            }
            sub_control.window = window;
            if (sub_control.invalid)
            {
                child_invalid = true;
            }
        }
        /// <summary>
        /// Global position and size from the last draw pass; used for cursor and hover rectangles
        /// and by calc_local_position.
        /// </summary>
        protected PELRILOR.Base.Rect global_window_rect = new PELRILOR.Base.Rect();
        /// <summary>
        /// Attaches nodes and sets their window only; unlike add_child it assigns no tab index,
        /// copies no active state and marks nothing for redraw.
        /// </summary>
        internal void add_childs(IEnumerable<Control> nodes)
        {
            foreach (var node in nodes)
            {
                base.add_child(node);
                node.window = window;
            }
        }

        public Control()
        {
        }
        /// <summary>
        /// Disposes the subtree depth-first: each Control child's own dispose detaches it through
        /// parent.remove_child, a non-Control child is removed directly, and the loop runs until
        /// children is empty.
        /// </summary>
        public virtual void dispose()
        {
            _window = null;
            clicked_handler = null;
            hover = null;
            disposed = true;
            while (children.Count > 0)
            {
                var c = children.FirstOrDefault() as Control;
                if (c == null)
                {
                    children.RemoveAt(0);
                }
                else
                {
                    c.dispose();
                }
            }
            children.Clear();
            tag = null;
            if (parent != null)
            {
                parent.remove_child(this);
            }
        }
        /// <summary>
        /// Checks whether a point, given in this control's local space, lands on a selectable
        /// control: visible active children containing the point are tested with the point shifted
        /// into their space, and a selectable control answers true wherever the point is.
        /// </summary>
        public bool check_selectable(Point click_pos)
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                if (c.active && c.visible)
                {
                    if (c.rectangle.Contains(click_pos))
                    {
                        var child_click_pos = click_pos - new Point(c.x, c.y);
                        if (c.check_selectable(child_click_pos))
                        {
                            return true;
                        }
                    }
                }
            }
            if (selectable)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Children are visited in reverse because later children are drawn over earlier ones, so
        /// the topmost hit gets the click first; each hit child is passed to Select before
        /// recursing, so the deepest hit along the path becomes the selection candidate.
        /// </summary>
        public virtual bool on_click(Point click_pos)
        {
            IEnumerable<TreeNode> childs_reverse = ((IEnumerable<TreeNode>)children).Reverse();
            foreach (var rc_ in childs_reverse)
            {
                var c = rc_ as Control;
                if (c.active && c.visible && c.touch_test(click_pos))
                {
                    var child_click_pos = click_pos - new Point(c.x, c.y);
                    Select(c);
                    if (c.on_click(child_click_pos))
                    {
                        return true;
                    }
                }
            }
            // While another control is being dragged, a release over this one is not treated as a
            // click.
            if (dragging_forbids_click()) return false;
            if (!requires_pressed_for_click || pressed_controls.Contains(this)) {
                if (invoke_clicked_handler(click_pos))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Point is in the parent's coordinates, the same space as rectangle and touch_rectangle.
        /// </summary>
        private bool touch_test(Point click_pos)
        {
            if (touch_rectangle != null)
            {
                if (touch_rectangle.contains(click_pos))
                {
                    return true;
                }
            }
            else
            {
                if (rectangle.Contains(click_pos))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a drag is in progress and neither this control nor any descendant is the
        /// dragged one; All over no children is true, so a leaf that is not being dragged forbids
        /// its click.
        /// </summary>
        private bool dragging_forbids_click()
        {
            if (dragging_on_control == null) return false;
            if (dragging_on_control == this) return false;
            if (sub_controls.All(x => x.dragging_forbids_click()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// results: if the handler set Consumed to true in the EventClickArgs it's true, otherwise false
        /// </summary>
        internal bool invoke_clicked_handler(Point click_pos)
        {
            // Returns the handler's Consumed flag; without a handler the click is never consumed
            // here.
            if (clicked_handler != null)
            {
                if (active || visible)
                {
                    var args = new EventClickArgs(click_pos);
                    clicked_handler(this, args);
                    if (args.Consumed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Children get the press first, in forward order with the point shifted into their space;
        /// a control with requires_pressed_for_click is recorded in pressed_controls so a later
        /// on_click will run its handler.
        /// </summary>
        internal bool on_mousedown(Point click_pos)
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                if (c.active && c.visible)
                {
                    if (c.rectangle.Contains(click_pos))
                    {
                        var child_click_pos = click_pos - new Point(c.x, c.y);
                        if (c.on_mousedown(child_click_pos))
                        {
                            return true;
                        }
                    }
                }
            }
            if (mousedown != null)
            {
                // While another control is being dragged, presses are not given to this control's
                // handler or recorded.
                if (dragging_on_control != null && dragging_on_control != this)
                {
                    return false;
                }
                if (active || visible)
                {
                    if (mousedown(click_pos))
                    {
                        return true;
                    }
                }
            }
            if (requires_pressed_for_click)
            {
                if (dragging_on_control != null && dragging_on_control != this)
                {
                    return false;
                }
                pressed_controls.Add(this);
            }
            return false;
        }


        /// <summary>
        /// Invalidated after removal so the area the child covered is cleared on the next draw.
        /// </summary>
        internal override void remove_child(TreeNode threeNode, bool search_recursive = false)
        {
            base.remove_child(threeNode, search_recursive);
            Invalidate();
        }

        /// <summary>
        /// caller has global position, child controls have relative positions. To find what child has to be updated, a primitive form of gui layer handling has to be done.
        /// </summary>
        internal virtual bool on_hover(Point hover_pos, bool pressed)
        {
            // Shadows the selected property; it records that a child already took the hover, so
            // only the first child under the point is hovered and every other child is cascaded
            // off.
            bool selected = false;
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                if (c.active && c.visible)
                {
                    if (c.touch_test(hover_pos) && !selected)
                    {
                        var child_hover_pos = hover_pos - new Point(c.x, c.y);
                        if (c.on_hover(child_hover_pos, pressed))
                        {
                            hovered = true;
                            selected = true;
                        }
                    }
                    else
                    {
                        c.cascade_hovered_off();
                    }
                }
            }
            if (selected)
            {
                return true;
            }
            if (dragging_on_control != null && dragging_on_control != this)
            {
                return false;
            }
            if (hover != null)
            {
                if (active || visible)
                {
                    // A press on a selectable control with a hover handler starts a drag that
                    // static_update then drives until the press ends.
                    if (pressed && dragging_on_control == null && selectable) // items which are optional for the selection_state cannot be made draggable for now
                    {
                        dragging_on_control = this;
                    }
                    // A handler returning false does not end hover handling: a selectable active
                    // control still gets the hover rectangle below.
                    if (hover(hover_pos, pressed))
                    {
                        hovered = true;
                        return true;
                    }
                }
            }
            // Selectable active controls claim the hover and place the window's hover rectangle
            // with the same boost rule as the cursor.
            if (selectable && active)
            {
                PELRILOR.Base.Rect r = selection_rect ?? global_window_rect;
                if (window != null && r != null)
                {
                    int boost = window.controls_cursor_size_boost + cursor_size_boost;
                    window.hover_rect.set(r.x - boost, r.y - boost, r.width + 2 * boost, r.height + 2 * boost);
                }
                hovered = true;
                return true;
            }
            hovered = false;
            return false;
        }
        /// <summary>
        /// turns hovered off recursively, also for the children
        /// </summary>
        private void cascade_hovered_off()
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                c.cascade_hovered_off();
            }
            hovered = false;
        }

        /// <summary>
        /// Returns the last drawn global rectangle, not the selection_rect field.
        /// </summary>
        public PELRILOR.Base.Rect Selection_Rect
        {
            get => global_window_rect;
        }
        /// <summary>
        /// caller has global dimensions, child controls rely on local positions
        /// </summary>
        internal virtual void Draw(PELRILOR.Base.Rect parent_rect_globals)
        {
            DrawInternal(parent_rect_globals);
        }
        /// <summary>
        /// Repeats DrawInternal's rectangle arithmetic to find child's global rectangle, but only
        /// walks visible branches still marked invalid or child_invalid; an empty Rect means the
        /// child was not found on such a path.
        /// </summary>
        internal PELRILOR.Base.Rect get_child_rect(PELRILOR.Base.Rect parent_rect_globals, Control child)
        {
            if (children == null) return new PELRILOR.Base.Rect();
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                if (c.invalid || c.child_invalid)
                {
                    if (c.visible)
                    {
                        // Child size is clipped to the parent's remaining area; e.g. parent
                        // (100,50,200,80) and child x 150 width 80 gives x 250 and width min(80,
                        // 50) = 50.
                        var c_rect = new PELRILOR.Base.Rect(parent_rect_globals.x + c.x, parent_rect_globals.y + c.y, Math.Min(c.width, parent_rect_globals.width - c.x), Math.Min(c.height, parent_rect_globals.height - c.y));
                        if (c == child)
                        {
                            return c_rect;
                        }
                        else
                        {
                            var res = c.get_child_rect(c_rect, child);
                            if (!res.is_Empty)
                            {
                                return res;
                            }
                        }
                    }
                }
            }
            return new PELRILOR.Base.Rect();
        }
        /// <summary>
        /// Records this control's global rectangle, refreshes the cursor if selected, then redraws
        /// only dirty visible children; invisible children are skipped and keep their flags.
        /// </summary>
        private void DrawInternal(PELRILOR.Base.Rect parent_rect_globals)
        {
            global_window_rect.set(parent_rect_globals);
            if (selected)
            {
                update_cursor_rect_after_selection_change();
            }
            if (children != null)
            {
                foreach (Control c in children)
                {
                    if (c.invalid || c.child_invalid)
                    {
                        if (c.visible)
                        {
                            var c_rect = new PELRILOR.Base.Rect(parent_rect_globals.x + c.x, parent_rect_globals.y + c.y, Math.Min(c.width, parent_rect_globals.width - c.x), Math.Min(c.height, parent_rect_globals.height - c.y));
                            // A child that is itself invalid is cleared and fully redrawn; one
                            // that is only child_invalid is recursed into without clearing, so
                            // untouched pixels stay.
                            if (c.invalid)
                            {
                                var p = c.parent;
                                // Searches upward from this control for the nearest
                                // Control_Filler, whose back colour repaints the cleared area.
                                while (p != null && !(p is Control_Filler))
                                {
                                    p = p.parent;
                                }
                                // Overlapping children draw over what is already there, so their
                                // area is neither cleared nor refilled.
                                if (!c.overlapping)
                                {
                                    window.contents.clear_rect(c_rect);
                                    if (Input.InputManager.keyPress(Keys.RightAlt) && ApplicationSettings.DebugMode)
                                    {
                                        window.contents.fill_rect(c_rect, new PELRILOR.Base.Color(64f, 0f, 0f, 64f));
                                    }
                                    if (p != null)
                                    {
                                        // The filler colour is drawn with non-premultiplied
                                        // blending, and the override is reset right after so later
                                        // drawing uses the default again.
                                        Graphics.overrideBlend = BlendState.NonPremultiplied;
                                        window.contents.fill_rect(c_rect, (p as Control_Filler).back_color);
                                        Graphics.overrideBlend = null;
                                    }
                                }
                                c.Draw(c_rect);
                                c.invalid = false;
                            }
                            else
                            {
                                c.DrawInternal(c_rect);
                            }
                        }
                    }
                }
            }
            child_invalid = false;
            invalid = false;
        }

        /// <summary>
        /// A direct call marks this control invalid and every not-yet-invalid descendant with it;
        /// the parent chain is marked child_invalid only, so the redraw reaches this subtree
        /// without clearing siblings.
        /// </summary>
        public virtual void Invalidate(bool from_child = false)
        {
            if (from_child)
            {
                child_invalid = true;
            }
            else
            {
                invalid = true;
            }
            if (parent != null)
            {
                ((Control)parent).Invalidate(true);
            }
            if (!from_child)
            {
                foreach (var c_ in children)
                {
                    var c = c_ as Control;
                    // Descendants already invalid are skipped along with their subtrees.
                    if (!c.invalid)
                    {
                        c.Invalidate();
                    }
                }
            }
        }
        /// <summary>
        /// tells children to update, useful if to do something should relate to several control, e.g. updating the filtered and sorted files if the query changed
        /// if overriden, the base function should also be called
        /// </summary>
        public virtual void update()
        {
            foreach (var c_ in children)
            {
                var c = c_ as Control;
                if (c != null)
                {
                    c.update();
                }
            }
            if (hint != null)
            {
                if (selected || hovered)
                {
                    if (window.active)
                    {
                        hint_hover(Point.Zero, selected);
                    }
                }
            }
        }
        /// <summary>
        /// Called by static_update with the press state and the pointer in this control's local
        /// coordinates.
        /// </summary>
        public virtual void update_dragging(bool pressing, Point relative_pos)
        {
            // this function is handling what happens when a control with the dragging flag is dragged.
        }
        /// <summary>
        /// reacting to controls width/height with sub-controls with size attributes &lt; 0
        /// unhandled cases: unfixed child width/height &gt; 0, weights provided but childs_to_distribute not provided
        /// </summary>
        internal virtual void distribute_vertically(int columns = 1, bool sort_vertically = false, IEnumerable<Control> childs_to_distribute = null, PELRILOR.Base.Rect rect = null, IEnumerable<int> weights = null)
        {
            if (childs_to_distribute == null) childs_to_distribute = children.Cast<Control>();
            int rows = (int)System.Math.Ceiling((float)childs_to_distribute.Count() / columns);
            distribute(rows, columns, sort_vertically, childs_to_distribute, rect, weights);
        }
        /// <summary>
        /// Same as distribute_vertically with the row count fixed; e.g. 7 children in 2 rows gives
        /// 4 columns.
        /// </summary>
        internal virtual void distribute_horizontal(int rows = 1, IEnumerable<Control> childs_to_distribute = null, PELRILOR.Base.Rect rect = null, IEnumerable<int> weights = null)
        {
            if (childs_to_distribute == null) childs_to_distribute = children.Cast<Control>();
            int columns = (int)System.Math.Ceiling((float)childs_to_distribute.Count() / rows);
            distribute(rows, columns, false, childs_to_distribute, rect, weights);
        }
        /// <summary>
        /// Splits rect (default: the whole control) into rows x columns cells with 6-pixel gaps,
        /// resizes each child to its cell unless a side is fixed, and centres it; a zero row or
        /// column count does nothing.
        /// </summary>
        internal virtual void distribute(int rows, int columns, bool vertical_ordering, IEnumerable<Control> childs_to_distribute = null, PELRILOR.Base.Rect rect = null, IEnumerable<int> weights = null)
        {
            if (rows * columns == 0) return;
            if (rect == null)
            {
                rect = new PELRILOR.Base.Rect(0, 0, width, height);
            }
            if (childs_to_distribute == null) childs_to_distribute = children.Cast<Control>();
            int n_childs = childs_to_distribute.Count();
            int x_space = 6;
            int y_space = 6;

            // Unweighted, every child weighs 1 and the sum equals the child count, so each cell
            // keeps the default size.
            int weight_sum = n_childs;
            if (weights != null)
            {
                weight_sum = weights.Sum();
            }

            // One gap is taken off before dividing; e.g. width 306 and 3 columns gives cells 100
            // wide.
            int default_width = (rect.width - x_space) / columns;
            int default_height = (rect.height - y_space) / rows;
            List<int> all_widths = new List<int>();
            List<int> all_heights = new List<int>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    // Cell sizes are collected in column-major order: index y + x * rows.
                    int i = y + x * rows;
                    if (i < n_childs)
                    {
                        var c = childs_to_distribute.ElementAt(i);
                        if (c != null)
                        {
                            int weight = 1;
                            if (weights != null)
                            {
                                weight = Math.Max(1, weights.ElementAtOrDefault(i));
                            }
                            int d_width = default_width;
                            int d_height = default_height;
                            // Weights stretch only an axis with more than one cell; e.g. width
                            // 306, 3 columns, weights 1,2,1 (sum 4) give widths 100*1*3/4 = 75,
                            // 150 and 75.
                            if (rows > 1)
                            {
                                d_height = (int)((default_height * weight * n_childs) / (float)weight_sum);
                            }
                            if (columns > 1)
                            {
                                d_width = (int)((default_width * weight * n_childs) / (float)weight_sum);
                            }

                            all_widths.Add(d_width);
                            all_heights.Add(d_height);
                        }
                    }
                }
            }

            if (vertical_ordering)
            {
                for (int x = 0; x < columns; x++)
                {
                    for (int y = 0; y < rows; y++)
                    {
                        int i = y + x * rows;
                        if (i < n_childs)
                        {
                            var c = childs_to_distribute.ElementAt(i);
                            if (c != null)
                            {
                                int c_width = c.width;
                                int c_height = c.height;
                                int d_width = all_widths[i];
                                int d_height = all_heights[i];
                                // Fits the width to the cell first and derives the height; if too
                                // tall, fits the height instead. E.g. a 200x100 child in a 106x46
                                // cell: 100x50, too tall for 40, so 80x40.
                                if (c.fixed_aspect_ratio)
                                {
                                    var aspect_ratio = ((float)c.width) / c.height;
                                    c_width = d_width - x_space;
                                    c_height = (int)(c_width / aspect_ratio);
                                    if (c_height > d_height - y_space)
                                    {
                                        c_height = d_height - y_space;
                                        c_width = (int)(c_height * aspect_ratio);
                                    }
                                }
                                else
                                {
                                    if (!c.fixed_width) c_width = d_width - x_space;
                                    if (!c.fixed_height) c_height = d_height - y_space;
                                }

                                // x is the rect origin plus the widths of earlier cells in this
                                // row, half the unused cell space and a leading gap; e.g. for the
                                // first cell (106 - 6 - 80) / 2 + 6 = 16.
                                c.x = rect.x + Enumerable.Range(0, x).Sum(n => all_widths[n * rows + y]) + (d_width - x_space - c_width) / 2 + x_space;
                                c.y = rect.y + Enumerable.Range(0, y).Sum(n => all_heights[x * rows + n]) + (d_height - y_space - c_height) / 2 + y_space;
                                // Position before size, so the width and height setters clamp
                                // against the new position.
                                c.width = c_width;
                                c.height = c_height;
                            }
                        }
                    }
                }
            }
            else
            {
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        // This branch reads children and cell sizes with row-major index x + y *
                        // columns.
                        int i = x + y * columns;
                        if (i < n_childs)
                        {
                            var c = childs_to_distribute.ElementAt(i);
                            if (c != null)
                            {
                                int c_width = c.width;
                                int c_height = c.height;
                                int d_width = all_widths[i];
                                int d_height = all_heights[i];
                                if (c.fixed_aspect_ratio)
                                {
                                    var aspect_ratio = ((float)c.width) / c.height;
                                    c_width = d_width - x_space;
                                    c_height = (int)(c_width / aspect_ratio);
                                    if (c_height > d_height - y_space)
                                    {
                                        c_height = d_height - y_space;
                                        c_width = (int)(c_height * aspect_ratio);
                                    }
                                }
                                else
                                {
                                    if (!c.fixed_width) c_width = d_width - x_space;
                                    if (!c.fixed_height) c_height = d_height - y_space;
                                }

                                c.x = rect.x + Enumerable.Range(0, x).Sum(n => all_widths[n + y * columns]) + (d_width - x_space - c_width) / 2 + x_space;
                                c.y = rect.y + Enumerable.Range(0, y).Sum(n => all_heights[x + n * columns]) + (d_height - y_space - c_height) / 2 + y_space;
                                c.width = c_width;
                                c.height = c_height;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uses as, so any child that is not a Control appears as null.
        /// </summary>
        public IEnumerable<Control> sub_controls => children.Select(x => x as Control);
        public virtual bool selectable { get; set; } = false;
        /// <summary>
        /// Children answer first, in order; only an unanswered accept reaches this control's
        /// handler. Returns true when someone consumed the key.
        /// </summary>
        public bool on_accept_pressed()
        {
            for (int i = 0; i < children.Count; i++)
            {
                Control c = (Control)children[i];
                if (c.active && c.visible)
                {
                    if (c.on_accept_pressed())
                    {
                        return true;
                    }
                }
            }
            if (accept_pressed != null)
            {
                if (active || visible)
                {
                    if (accept_pressed())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Same children-first order as accept; the first true stops the cancel from going further.
        /// </summary>
        public virtual bool on_cancel_pressed()
        {
            foreach (TreeNode c_ in children)
            {
                var c = c_ as Control;
                if (c.active && c.visible)
                {
                    if (c.on_cancel_pressed())
                    {
                        return true;
                    }
                }
            }
            if (cancel_pressed != null)
            {
                if (active || visible)
                {
                    if (cancel_pressed())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Because selected is also true on ancestors of the selected control, searching children
        /// first returns the deepest selected control that implements the interface.
        /// </summary>
        internal ICutCopyPasteEditDelete subcontrol_responding_to_ICutCopyPasteEditDelete()
        {
            foreach (var c_ in sub_controls)
            {
                var c = c_ as Control;
                var res = c.subcontrol_responding_to_ICutCopyPasteEditDelete();
                if (res != null)
                {
                    return res;
                }
            }
            if (selected && this is ICutCopyPasteEditDelete)
            {
                return this as ICutCopyPasteEditDelete;
            }
            return null;
        }
        /// <summary>
        /// Depth-first like the interface lookup, so the deepest selected instance of t wins over
        /// its ancestors.
        /// </summary>
        internal object subcontrol_with_type(Type t)
        {
            foreach (var c_ in sub_controls)
            {
                var c = c_ as Control;
                var res = c.subcontrol_with_type(t);
                if (res != null)
                {
                    return res;
                }
            }
            if (selected && t.IsInstanceOfType(this))
            { // or *IsAssignableFrom(t)*, changed since operator options are InputControls with responsibility for a single key only, but the key returns false on is InputControl_KeyboardLike
                return this;
            }
            return null;
        }
        /// <summary>
        /// Matches when t is this control's type, a base class or an implemented interface, again
        /// preferring the deepest selected control.
        /// </summary>
        internal object subcontrol_with_interface(Type t)
        {
            foreach (var c_ in sub_controls)
            {
                var c = c_ as Control;
                var res = c.subcontrol_with_interface(t);
                if (res != null)
                {
                    return res;
                }
            }
            if (selected && t.IsAssignableFrom(GetType()))
            {
                return this;
            }
            return null;
        }
        /// <summary>
        /// Base version only passes the call down; overrides add their own work.
        /// </summary>
        internal virtual void recalibrate()
        {
            foreach (var c_ in sub_controls)
            {
                c_.recalibrate();
            }
            return;
        }
        /// <summary>
        /// Hint text shown by hint_hover through the window's feedback display; null means no hint.
        /// </summary>
        private string hint = null;
        /// <summary>
        /// Counts calls to hint_hover; the hint shows when it reaches zero and the count restarts
        /// at 90.
        /// </summary>
        private int hover_counter = 0;
        /// <summary>
        /// Lets Finalize_select move the selection away from this control, or clear it, even when
        /// the candidate is not selectable.
        /// </summary>
        public bool deselectable = false;
        public bool show_bounds = false;
        private Point hint_start_pos = Point.Zero;
        const float max_hover_counter = 1.5f; // how long the help text will be visible
        /// <summary>
        /// hint_hover is subscribed to hover only for the first hint, so later calls just replace
        /// text, position and opacity without doubling the handler.
        /// </summary>
        public virtual void add_hint(string hint, bool text_under_control = false, int opacity = 164)
        {
            if (this.hint == null)
            {
                hover_counter = 90; // if this control gets new feedback assigned while the cursor already hovers it, a new feedback message should be shown extra fast
                hover += hint_hover;
            }
            if (text_under_control)
            {
                // Centre of the bottom edge, in the same parent-local coordinates as rectangle.
                hint_start_pos = new Point(_rectangle.Center.X, _rectangle.Bottom);
            }
            else
            {
                hint_start_pos = Point.Zero;
            }

            this.hint = hint;
            opacity_hint = opacity;
        }
        /// <summary>
        /// Returns false so the hint never claims the hover; on_hover goes on to its
        /// selectable-control handling.
        /// </summary>
        private bool hint_hover(Point arg, bool pressed)
        {
            if (--hover_counter <= 0)
            {
                if (hint != null)
                {
                    window.show_feedback(hint, max_hover_counter, hint_start_pos, opacity_hint);
                }
                hover_counter = 90; // for consecutive hover feedback
            }
            return false;
        }
        /// <summary>
        /// Finds this control's global rectangle starting from the window frame, shifted back by
        /// the window padding; it relies on get_child_rect, so only controls on a still-dirty path
        /// are found.
        /// </summary>
        protected PELRILOR.Base.Rect get_window_rect()
        {
            var parent_rect_globals = new PELRILOR.Base.Rect(window.frame.rectangle);
            parent_rect_globals.Offset(-window.padding, -window.padding);
            return window.frame.get_child_rect(parent_rect_globals, this);
        }
        /// <summary>
        /// Draws a raised edge: the shrunken rect is filled with the shadow colour shifted up-left
        /// by height, the light colour shifted down-right by height, then the fill colour centred;
        /// the paired Offset and Inflate calls cancel out, leaving the caller's rect where it
        /// started.
        /// </summary>
        protected void Draw_Bump(PELRILOR.Base.Rect inner_line_rect, int height, PELRILOR.Base.Color shadow_color, PELRILOR.Base.Color fill_color, PELRILOR.Base.Color light_color)
        {
            inner_line_rect.Inflate(-height, -height);
            inner_line_rect.Offset(-height, -height);
            window.contents.fill_rect(inner_line_rect, shadow_color);
            inner_line_rect.Offset(2 * height, 2 * height);
            window.contents.fill_rect(inner_line_rect, light_color);
            inner_line_rect.Offset(-height, -height);
            window.contents.fill_rect(inner_line_rect, fill_color);
            inner_line_rect.Inflate(height, height);
        }
    }
}
