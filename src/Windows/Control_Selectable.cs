/*
 * Provides directional cursor navigation between selectable controls by casting rays across their
 * screen rectangles. Each control writes its rectangle into a per-player static table when drawn
 * or recalibrated, and removes it on dispose. An arrow press reads the current control's own entry
 * and filters the table to selectable controls in active windows. It sorts them, splits them into
 * those wholly ahead of and wholly behind the cursor, and casts three parallel rays forward. If
 * nothing is hit, it casts backward over the controls behind so the cursor wraps. The chosen
 * control's window is activated and selected before focus moves to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Input;

namespace PELRILOR.Windows
{
    public class Control_Selectable : Control, IMovableCursor
    {
        /// <summary>
        /// One rectangle table per player index, so a non-negative player_index must lie in 0..3;
        /// any larger index throws IndexOutOfRangeException. Keys are controls, and values are
        /// rectangles offset by their window position; Draw and recalibrate write them and the
        /// cursor methods read them.
        /// </summary>
        public static Dictionary<Control, Microsoft.Xna.Framework.Rectangle>[] RayCastControls = new Dictionary<Control, Microsoft.Xna.Framework.Rectangle>[] { new Dictionary<Control, Microsoft.Xna.Framework.Rectangle>(), new Dictionary<Control, Microsoft.Xna.Framework.Rectangle>(), new Dictionary<Control, Microsoft.Xna.Framework.Rectangle>(), new Dictionary<Control, Microsoft.Xna.Framework.Rectangle>() };

        /// <summary>
        /// This is relative to the parent scene not the textures
        /// </summary>
        public PELRILOR.Base.Rect cursor_destination_rect = null;
        //The center of the first portion of the selection line
        public Microsoft.Xna.Framework.Vector2 raycast_center_relative = new Microsoft.Xna.Framework.Vector2(.5f, .5f);

        /// <summary>
        /// When false, Draw and recalibrate skip writing this control into RayCastControls.
        /// </summary>
        public bool cursor_stoppable = true;

        /// <summary>
        /// A control without a window uses player 0. A negative value makes every cursor method
        /// return early and keeps the control out of RayCastControls.
        /// </summary>
        private int player_index => (this.window?.player_index ?? 0);

        public override void dispose()
        {
            base.dispose();
            if (player_index >= 0)//this should be the one thing affected otherwise, in case any control is disposed
                RayCastControls[player_index].Remove(this);
        }


        #region cursor_pageup etc...

        /// <summary>
        /// Sorting by descending Y puts the lowest control above the cursor first, and the wrap
        /// list keeps that order, so the bottom-most control wins a wrap. Example: an 80x20 rect at
        /// (100,200) with the default relative center gives center (140,210) and delta 40, so the
        /// rays run upward from x=140, 180 and 100.
        /// </summary>
        public virtual void cursor_up(bool wrap, bool shift_down)
        {
            if (player_index < 0) return;

            var rect = MovementSelectionRect();
            var center = new Microsoft.Xna.Framework.Vector2(rect.X + rect.Width * raycast_center_relative.X, rect.Y + rect.Height * raycast_center_relative.Y);


            // Unselectable controls and controls whose window is missing or inactive are dropped
            // before any ray is cast.
            var filtered_array = RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                .OrderBy(x => -x.Value.Y).ToArray();

            // Only rectangles wholly above the center are forward targets and only those wholly
            // below are wrap targets; a rectangle straddling the center line is in neither list.
            var filtered_array_pre_wrap = filtered_array.Where(x => x.Value.Bottom < center.Y).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Top > center.Y).ToArray();

            var direction = -Microsoft.Xna.Framework.Vector2.UnitY;
            SelectCursorNextPositionInternal(center, rect.Width/2, filtered_array_pre_wrap, filtered_array_post_wrap, direction);
        }
        /// <summary>
        /// Mirror of cursor_up: ascending Y puts the nearest control below first, and the wrap list
        /// holds controls wholly above, topmost first.
        /// </summary>
        public virtual void cursor_down(bool wrap, bool shift_down)
        {
            if (player_index < 0) return;

            var rect = MovementSelectionRect();
            var center = new Microsoft.Xna.Framework.Vector2(rect.X + rect.Width * raycast_center_relative.X, rect.Y + rect.Height * raycast_center_relative.Y);

            var filtered_array = RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                .OrderBy(x => x.Value.Y).ToArray();

            var filtered_array_pre_wrap = filtered_array.Where(x => x.Value.Top > center.Y).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Bottom < center.Y).ToArray();

            var direction = Microsoft.Xna.Framework.Vector2.UnitY;
            SelectCursorNextPositionInternal(center, rect.Width / 2, filtered_array_pre_wrap, filtered_array_post_wrap, direction);
        }
        /// <summary>
        /// Horizontal moves pass minus half the height as delta. The sign only swaps which side ray
        /// is cast first, since the band tests use its absolute value; integer division makes delta
        /// 0 for a height of 1.
        /// </summary>
        public virtual void cursor_left(bool wrap, bool shift_down)
        {
            if (player_index < 0) return;

            var rect = MovementSelectionRect();
            var center = new Microsoft.Xna.Framework.Vector2(rect.X + rect.Width * raycast_center_relative.X, rect.Y + rect.Height * raycast_center_relative.Y);

            var filtered_array = RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                .OrderBy(x => -x.Value.X).ToArray();

            var filtered_array_pre_wrap = filtered_array.Where(x => x.Value.Right < center.X).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Left > center.X).ToArray();

            var direction = -Microsoft.Xna.Framework.Vector2.UnitX;
            SelectCursorNextPositionInternal(center, -rect.Height / 2, filtered_array_pre_wrap, filtered_array_post_wrap, direction);
        }
        /// <summary>
        /// Ascending X makes the nearest control to the right come first; on wrap, the controls
        /// wholly to the left are scanned leftmost first.
        /// </summary>
        public virtual void cursor_right(bool wrap, bool shift_down)
        {
            if (player_index < 0) return;

            var rect = MovementSelectionRect();
            var center = new Microsoft.Xna.Framework.Vector2(rect.X + rect.Width * raycast_center_relative.X, rect.Y + rect.Height * raycast_center_relative.Y);

            var filtered_array = RayCastControls[player_index].Where(x => x.Key.window != null && x.Key.window.active && x.Key.selectable)
                .OrderBy(x => x.Value.X).ToArray();

            var filtered_array_pre_wrap = filtered_array.Where(x => x.Value.Left > center.X).ToArray();
            var filtered_array_post_wrap = filtered_array.Where(x => x.Value.Right < center.X).ToArray();

            var direction = Microsoft.Xna.Framework.Vector2.UnitX;
            SelectCursorNextPositionInternal(center, -rect.Height / 2, filtered_array_pre_wrap, filtered_array_post_wrap, direction);
        }

        /// <summary>
        /// If this returns true rather than false the programmer does not to select previous menu object.
        /// </summary>
        /// <returns></returns>
        public override bool on_cancel_pressed()
        {
            return false;
        }
        /// <summary>
        /// Returns the rectangle this control last wrote in Draw or recalibrate. If it has no entry
        /// for this player, it logs the state and returns a 1x1 rectangle at the origin, so the
        /// center becomes (0.5,0.5) and delta becomes 1/2 = 0, and all three rays coincide.
        /// </summary>
        protected virtual Microsoft.Xna.Framework.Rectangle MovementSelectionRect()
        {
            if (!RayCastControls[player_index].TryGetValue(this, out var cursor_rect))
            {
                PELRILOR.Base.MyDebug.LogMessage(8, $"{player_index} player tried to get the Control_Selectable.MovementSelectionRect() of {this} in {Game.SceneManagerProxy.GetStateString()}.\n" +
                    $"{this} is a control of {window},child of {parent},with x:{x} y:{y} and the current selected control is {Control.selected_control(player_index)}.");
                return new Microsoft.Xna.Framework.Rectangle(0, 0, 1, 1);
            }
            return cursor_rect;
        }
        /// <summary>
        /// Candidates from every ray collect in one list and the first one added wins, so
        /// center-ray hits, in the array's sort order, beat side-ray hits. The wrap pass runs only
        /// when the forward pass finds nothing.
        /// </summary>
        internal static Control SelectCursorNextPositionStatic(int player_index, Microsoft.Xna.Framework.Vector2 center, float delta, KeyValuePair<Control, Microsoft.Xna.Framework.Rectangle>[] filtered_array, KeyValuePair<Control, Microsoft.Xna.Framework.Rectangle>[] filtered_array_post_wrap, Microsoft.Xna.Framework.Vector2 direction)
        {
            Control destination = null;
            int outward_multiplier = 0;
            var intersecting_candidates = new List<KeyValuePair<Control, Microsoft.Xna.Framework.Rectangle>>();

            // Unit vector perpendicular to the movement. Scaled by delta and by multipliers 0, 1
            // and -1, it places the center ray and two side rays offset by half the rectangle's
            // width, or height, on either side.
            var intercept_transform = Microsoft.Xna.Framework.Vector2.Transform(direction, Microsoft.Xna.Framework.Matrix.CreateRotationZ((float)(Math.PI / 2)));
            for (int i = 0; i < 3; i++)
            {
                if (i < 2)
                {
                    outward_multiplier = i;
                }
                else
                {
                    outward_multiplier = -1;
                }
                var start = center + (float)outward_multiplier * intercept_transform * delta;
                // Rays are 5000 units long, so a target farther than that along the direction is
                // never hit.
                var end = start + direction * 5000;
                foreach (var intersecting_candidate in filtered_array)
                {
                    if (PELRILOR.Windows.Helpers.RayCollisionHelper.intersect(start, end, intersecting_candidate.Value))
                    {
                        intersecting_candidates.Add(intersecting_candidate);
                    }
                    else if (i == 0)
                    {
                        // On the center pass only, a control the ray misses still counts if it
                        // fits wholly inside the band of width 2*delta around the center. The
                        // continue skips the horizontal test, which cannot pass for a vertical
                        // move.
                        if (direction.Y != 0 && intersecting_candidate.Value.X >= center.X - delta)
                        {
                            if (intersecting_candidate.Value.Right <= center.X + delta)
                            {
                                intersecting_candidates.Add(intersecting_candidate);
                                continue;
                            }
                        }
                        // The absolute value is needed because cursor_left and cursor_right pass a
                        // negative delta.
                        if (direction.X != 0 && intersecting_candidate.Value.Y >= center.Y - Math.Abs(delta))
                        {
                            if (intersecting_candidate.Value.Bottom <= center.Y + Math.Abs(delta))
                            {
                                intersecting_candidates.Add(intersecting_candidate);
                            }
                        }
                    }
                }
            }
            // An empty list yields a default pair whose Key is null, which sends control to the
            // wrap pass.
            destination = intersecting_candidates.FirstOrDefault().Key;
            if (destination == null)
            {
                // The wrap pass uses multipliers 0, -1 and 1 and rays pointing backward. Unlike
                // the forward pass, it stops after the first ray that yields a candidate.
                for (int i = 0; i > -3; i--)
                {
                    if (i > -2)
                    {
                        outward_multiplier = i;
                    }
                    else
                    {
                        outward_multiplier = 1;
                    }
                    var start = center + (float)outward_multiplier * Microsoft.Xna.Framework.Vector2.Transform(direction, Microsoft.Xna.Framework.Matrix.CreateRotationZ((float)(Math.PI / 2))) * delta;
                    var end = start - direction * 5000;
                    foreach (var intersecting_candidate in filtered_array_post_wrap)
                    {
                        if (PELRILOR.Windows.Helpers.RayCollisionHelper.intersect(start, end, intersecting_candidate.Value))
                        {
                            intersecting_candidates.Add(intersecting_candidate);
                        }
                        else if (i == 0)
                        {
                            if (direction.Y != 0 && intersecting_candidate.Value.X >= center.X - delta)
                            {
                                if (intersecting_candidate.Value.Right <= center.X + delta)
                                {
                                    intersecting_candidates.Add(intersecting_candidate);
                                    continue;
                                }
                            }
                            if (direction.X != 0 && intersecting_candidate.Value.Y >= center.Y - Math.Abs(delta))
                            {
                                if (intersecting_candidate.Value.Bottom <= center.Y + Math.Abs(delta))
                                {
                                    intersecting_candidates.Add(intersecting_candidate);
                                }
                            }
                        }
                    }
                    destination = intersecting_candidates.FirstOrDefault().Key;
                    if (destination != null) break;
                }
            }
            return destination;
        }
        protected virtual void SelectCursorNextPositionInternal(Microsoft.Xna.Framework.Vector2 center, float delta, KeyValuePair<Control, Microsoft.Xna.Framework.Rectangle>[] filtered_array, KeyValuePair<Control, Microsoft.Xna.Framework.Rectangle>[] filtered_array_post_wrap, Microsoft.Xna.Framework.Vector2 direction)
        {

            //is there an active window intersecting with the raycast
            Control destination = SelectCursorNextPositionStatic(player_index, center, delta, filtered_array, filtered_array_post_wrap, direction);
            // A found control is made reachable first: its window is activated if inactive and
            // made the selected window for this player.
            if (destination != null)
            {
                // A destination without a window or parent cannot be focused, so this throws.
                if (destination.window == null)
                {
                    throw new Exception($"destination.window was null {destination}");
                }
                if (destination.parent == null)
                {
                    throw new Exception($"destination.parent was null {destination}");
                }
                if (!destination.window.active)
                {
                    destination.window.activate(true);
                }
                if (!destination.window.selected)
                {
                    WindowManager.Select(player_index, destination.window);
                }
                // Inventory images inside an image table are selected through the table, and this
                // branch returns without the cursor sound or the forwarding call below.
                if (destination.parent is Control_ImageTable)
                {
                    Control_ImageTable image_table = (destination.parent as Control_ImageTable);
                    image_table.select(destination as Control_InventoryImage);
                    return;
                }
                else
                {
                    if (window == null)
                    {
                        throw new Exception($"window was null {destination}");
                    }
                    PELRILOR.Rpg.Sound.play_cursor(window.player_index);
                    // ForceSelect moves focus. A destination that is itself an IMovableCursor then
                    // gets the same center, direction and delta through process_selection_from.
                    Control.ForceSelect(player_index, destination, true);
                    if (destination is IMovableCursor)
                    {
                        (destination as IMovableCursor).process_selection_from(center, direction, delta);
                    }
                }
            }
            else
            {
                // When no target exists, this control's own process_selection_from runs. It does
                // nothing here, so the focus stays put unless a subclass overrides it.
                process_selection_from(center, direction, delta);
            }
        }
        /// <summary>
        /// Default handlers for subclasses to override; the page methods return false and the
        /// others do nothing.
        /// </summary>
        public virtual bool cursor_pageup(bool shift_down)
        {
            return false;
        }
        public virtual bool cursor_pagedown(bool shift_down)
        {
            return false;
        }
        public virtual void cursor_end(bool shift_down)
        {
        }
        public virtual void cursor_home(bool shift_down)
        {
        }
        public virtual void tab_pressed(bool reverse)
        {

        }
        #endregion
        #region Selection based on raycasting intercept of 3 parallel marching lines
        /// <summary>
        /// Every draw refreshes this control's entry. It uses the global window rectangle, or
        /// cursor_destination_rect when set, offset by the window's x and y.
        /// </summary>
        internal override void Draw(PELRILOR.Base.Rect parent_rect_globals)
        {
            base.Draw(parent_rect_globals);
            if (this.cursor_stoppable && player_index >= 0)
            {
                var global_rect = (Microsoft.Xna.Framework.Rectangle)this.global_window_rect;
                if (cursor_destination_rect != null)
                {
                    global_rect = (Microsoft.Xna.Framework.Rectangle)this.cursor_destination_rect;
                }
                global_rect.Offset(this.window.x, this.window.y);
                RayCastControls[player_index][this] = global_rect;
            }
        }
        /// <summary>
        /// Writes the same entry as Draw, so it is current after layout changes even before the
        /// next draw.
        /// </summary>
        internal override void recalibrate()
        {
            base.recalibrate();
            if (this.cursor_stoppable && player_index >= 0)
            {
                var global_rect = (Microsoft.Xna.Framework.Rectangle)this.global_window_rect;
                if (cursor_destination_rect != null)
                {
                    global_rect = (Microsoft.Xna.Framework.Rectangle)this.cursor_destination_rect;
                }
                global_rect.Offset(this.window.x, this.window.y);
                RayCastControls[player_index][this] = global_rect;
            }
        }

        /// <summary>
        /// Empty hook called on the newly focused control, or on this control when no target was
        /// found.
        /// </summary>
        public virtual void process_selection_from(Microsoft.Xna.Framework.Vector2 center, Microsoft.Xna.Framework.Vector2 direction, float delta)
        {

        }
        #endregion
    }
}
