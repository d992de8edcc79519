/*
 * Provides a slider control made of an optional titled panel and an inner Control_Slider, plus
 * three value labels when the slider is vertical. Arrow keys along the slider's axis step the
 * value through the inner slider. Shift or the perpendicular arrows fall through to the raycast
 * navigation of Control_Selectable. When select_cursor_to_change is set, accept toggles an editing
 * mode that moves the selection rectangle onto the slider, and cancel or losing selection leaves
 * that mode. Position and size setters only mark the layout dirty, and update rebuilds it once
 * before the base update.
 */
using System;

namespace PELRILOR.Windows
{
    internal class Control_SoundSlider : Control_Selectable
    {
        private bool is_horizontal;
        /// <summary>
        /// Orientation is fixed here: a control wider than tall is horizontal, so a square control
        /// is vertical. The slider and labels are sized from get_inner_size.
        /// </summary>
        public Control_SoundSlider(string panel_text, float[] slider_bounds, bool use_panel, Microsoft.Xna.Framework.Rectangle size, Func<float> getter, Action<float> setter)
        {
            this.selectable = true;
            if (size.Width > size.Height)
            {
                is_horizontal = true;
            }
            set_size(size);
            if (use_panel)
            {
                panel = new Control_Panel(panel_text, new PELRILOR.Base.Rect(0, 0, size.Width, size.Height));
                add_child(panel);
            }
            else
            {
                // Without a panel, children go directly onto this control and inner_offset is
                // zeroed.
                panel = this;
                inner_offset = 0;
            }
            if (is_horizontal)
            {
                var inner_rect = get_inner_size();
                slider = new Control_Slider(inner_rect, slider_bounds, getter, setter);
                panel.add_child(slider);
            }
            else
            {
                var inner_rect = get_inner_size();
                slider = new Control_Slider(inner_rect, slider_bounds, getter, setter);
                panel.add_child(slider);

                // Three labels split the range evenly: bounds 0 and 100 give an increment of 50
                // and the texts 0%, 50% and 100%, with fractions truncated by the int cast. They
                // sit right of the slider, (inner height - 10) / 2 apart, and i=0 is lowest, so
                // the minimum is at the bottom.
                int num_labels = 3;
                var label_delta = (float)(inner_rect.height - 10) / (num_labels - 1);
                var value_min = slider_bounds[0];
                var value_increment = (slider_bounds[1] - value_min) / (num_labels - 1);
                this.labels = new Control_Label[num_labels];
                for (int i = 0; i < num_labels; ++i)
                {
                    labels[i] = new Control_Label(string.Format("{0}%", (int)(value_min + value_increment * i)), 0, 1f, 1f)
                    {
                        x = inner_rect.right,
                        y = inner_rect.bottom - line_height / 2 - (int)(label_delta * i) - 4,
                        width = inner_rect.width,
                        height = line_height
                    };
                    panel.add_child(labels[i]);
                }
            }
            // Accept and selection changes drive the editing mode, and hover forwards presses as
            // clicks.
            this.accept_pressed += Control_SoundSlider_accept_pressed;
            this.selected_changed += Control_SoundSlider_selected_changed;
            this.hover += Control_SoundSlider_hover;
        }

        private bool Control_SoundSlider_hover(Microsoft.Xna.Framework.Point arg, bool pressed)
        {
            // While the pointer is pressed over the control, the hover point is handled as a
            // click.
            if (pressed)
            {
                invoke_clicked_handler(arg);
            }
            return false;
        }

        private Control_Label[] labels;
        private Control panel;
        private Control_Slider slider;
        /// <summary>
        /// True while editing the value in the two-step mode; it is only changed when
        /// select_cursor_to_change is true.
        /// </summary>
        bool is_cursor_selected = false;
        /// <summary>
        /// Set by the position and size setters and cleared by update, so several changes cost one
        /// resize.
        /// </summary>
        bool slider_size_dirty = false;
        /// <summary>
        /// While false, the axis arrow keys always step the value, and accept, cancel, the
        /// selection handler and update_cursor_rect do nothing.
        /// </summary>
        bool select_cursor_to_change = false;

        /// <summary>
        /// Steps the inner slider and refreshes the selection rectangle, as the arrow-key paths do.
        /// </summary>
        public void increase()
        {
            slider.increase();
            update_cursor_rect();
        }
        public void decrease()
        {
            slider.decrease();
            update_cursor_rect();
        }

        /// <summary>
        /// Prefixes the panel's quoted text, when a panel exists, so messages such as the
        /// update_dragging exception identify the slider.
        /// </summary>
        public override string ToString()
        {
            if (panel is Control_Panel)
            {
                return "\"" + (panel as Control_Panel)?.label_text + "\" " + base.ToString();
            }
            return base.ToString();
        }

        /// <summary>
        /// References are dropped before base.dispose, which also removes the control from the
        /// navigation table. A later update_dragging press throws because slider is null.
        /// </summary>
        public override void dispose()
        {
            labels = null;
            panel = null;
            slider = null;
            base.dispose();
        }

        /// <summary>
        /// Losing selection while editing leaves editing mode, so the next selection starts in
        /// navigation mode.
        /// </summary>
        private void Control_SoundSlider_selected_changed(object sender, EventArgs e)
        {
            if (!this.selected && select_cursor_to_change && is_cursor_selected)
            {
                is_cursor_selected = false;
                update_cursor_rect();
            }
        }

        /// <summary>
        /// Returns true only when it leaves editing mode, which needs the control selected, the
        /// two-step mode on and editing active; otherwise it returns false.
        /// </summary>
        public override bool on_cancel_pressed()
        {
            if (!this.selected || !select_cursor_to_change)
            {
                return false;
            }
            if (!is_cursor_selected)
            {
                return false;
            }
            else
            {
                this.is_cursor_selected = false;
                update_cursor_rect();
                return true;
            }
        }

        /// <summary>
        /// While selected in the two-step mode, each accept flips editing mode and returns true;
        /// otherwise it returns false.
        /// </summary>
        private bool Control_SoundSlider_accept_pressed()
        {
            if (!this.selected || !select_cursor_to_change)
            {
                return false;
            }

            is_cursor_selected = !is_cursor_selected;
            update_cursor_rect();
            return true;
        }

        /// <summary>
        /// The selection rectangle follows the mode: the slider's Selection_Rect while editing, and
        /// the whole control's global window rectangle otherwise.
        /// </summary>
        void update_cursor_rect()
        {
            if (!this.select_cursor_to_change) return;
            if (is_cursor_selected)
            {
                this.selection_rect = slider.Selection_Rect;
            }
            else
            {
                this.selection_rect = new PELRILOR.Base.Rect(this.global_window_rect);
            }
            update_cursor_rect_after_selection_change(false);
        }

        /// <summary>
        /// Moving the control marks the layout dirty and invalidates every child, but the slider
        /// and labels are repositioned only on the next update.
        /// </summary>
        public override int x { get => base.x; set { base.x = value; slider_size_dirty = true; foreach (Control control in sub_controls) { control.Invalidate(false); } } }
        public override int y { get => base.y; set { base.y = value; slider_size_dirty = true; foreach (Control control in sub_controls) { control.Invalidate(false); } } }

        public override void update()
        {
            if (slider_size_dirty)
            {
                slider_size_dirty = false;
                resize_slider();
            }
            base.update();
        }

        /// <summary>
        /// local_position is relative to the parent
        /// </summary>
        /// <param name="pressing"></param>
        /// <param name="local_position"></param>
        public override void update_dragging(bool pressing, Microsoft.Xna.Framework.Point local_position)
        {
            // On every call while pressing, the local position goes to the inner slider as a
            // click, so dragging keeps setting the value.
            if (pressing)
            {
                if (slider == null)
                {
                    throw new Exception($"{ToString()} {tag}");
                }
                slider.invoke_clicked_handler(local_position);
            }
            base.update_dragging(pressing, local_position);
        }

        /// <summary>
        /// A horizontal slider reserves a bottom label strip and assigns the margin lx. With
        /// line_height 20: height 80 exceeds 20+18+18, so lx=6 and the inner height is 80-20-18=42.
        /// Height 50 gives lx=(50-18-20)/3=4 and inner height 18. Height 30 gives lx=-2, since
        /// division truncates, which is clamped to 0 with the strip shrunk to 6, for inner height
        /// 24. A vertical slider uses the current lx and half the remaining width, starting below a
        /// line_height header.
        /// </summary>
        private PELRILOR.Base.Rect get_inner_size()
        {
            if (is_horizontal)
            {
                int bottom_label_height = line_height;
                if (height > bottom_label_height + 18 + min_inner_height)
                {
                    lx = 6;
                }
                else
                {
                    lx = (height - min_inner_height - (bottom_label_height)) / 3;
                }
                if (lx < 0)
                {
                    lx = 0;
                    bottom_label_height = (height - min_inner_height) / 2;
                }
                var inner_width = width - 2 * lx;
                return new PELRILOR.Base.Rect((width - inner_width) / 2, 0, inner_width, height - (bottom_label_height) - 3 * lx);
            }
            else
            {
                return new PELRILOR.Base.Rect(lx, 2 * lx + line_height, (width - 2 * lx) / 2, height - line_height - 3 * lx);
            }
        }

        /// <summary>
        /// Smallest inner height the horizontal layout keeps when it shrinks its margins.
        /// </summary>
        private int min_inner_height = 18;
        /// <summary>
        /// Reapplies the constructor's layout to the existing slider and labels, with the same
        /// label spacing, after a move or resize.
        /// </summary>
        private void resize_slider()
        {
            PELRILOR.Base.Rect inner_rect;
            if (is_horizontal)
            {
                inner_rect = get_inner_size();
                slider.set_size((Microsoft.Xna.Framework.Rectangle)inner_rect);
            }
            else
            {
                inner_rect = get_inner_size();
                slider.set_size((Microsoft.Xna.Framework.Rectangle)inner_rect);

                int num_labels = 3;
                var label_delta = (float)(inner_rect.height - 10) / (num_labels - 1);
                for (int i = 0; i < num_labels; ++i)
                {
                    labels[i].x = (inner_rect.right);
                    labels[i].y = inner_rect.bottom - line_height / 2 - (int)(label_delta * i) - 4;
                    labels[i].width = inner_rect.width;
                    labels[i].height = line_height;
                }
            }
        }

        /// <summary>
        /// Inner offset is not add the the x or y
        /// </summary>
        public override int width
        {
            get
            {
                return base.width;
            }
            // Same dirty marking as x and y; the new size reaches the slider only on the next
            // update.
            set
            {
                base.width = value;
                slider_size_dirty = true;
                foreach (Control control in sub_controls)
                {
                    control.Invalidate(false);
                }
            }
        }
        /// <summary>
        /// Inner offset is not add the the x or y
        /// </summary>
        public override int height
        {
            get
            {
                return base.height;
            }
            set
            {
                base.height = value;
                slider_size_dirty = true;
                foreach (Control control in sub_controls)
                {
                    control.Invalidate(false);
                }
            }
        }

        /// <summary>
        /// Right steps a horizontal slider up while editing, or always when the two-step mode is
        /// off. Shift, a vertical slider or navigation mode fall through to raycast navigation.
        /// </summary>
        public override void cursor_right(bool wrap, bool shift_down)
        {
            if (is_cursor_selected || !this.select_cursor_to_change)
            {
                if (this.is_horizontal && !shift_down)
                {
                    this.slider.increase();
                    update_cursor_rect();
                    return;
                }
            }
            base.cursor_right(wrap, shift_down);
        }
        /// <summary>
        /// Mirror of cursor_right that decreases the value.
        /// </summary>
        public override void cursor_left(bool wrap, bool shift_down)
        {
            if (is_cursor_selected || !this.select_cursor_to_change)
            {
                if (this.is_horizontal && !shift_down)
                {
                    this.slider.decrease();
                    update_cursor_rect();
                    return;
                }
            }
            base.cursor_left(wrap, shift_down);
        }
        /// <summary>
        /// Vertical sliders step with up and down instead, up increasing; horizontal ones navigate.
        /// </summary>
        public override void cursor_up(bool wrap, bool shift_down)
        {
            if (is_cursor_selected || !this.select_cursor_to_change)
            {
                if (!this.is_horizontal && !shift_down)
                {
                    this.slider.increase();
                    update_cursor_rect();
                    return;
                }
            }
            base.cursor_up(wrap, shift_down);
        }
        /// <summary>
        /// Mirror of cursor_up that decreases a vertical slider.
        /// </summary>
        public override void cursor_down(bool wrap, bool shift_down)
        {
            if (is_cursor_selected || !this.select_cursor_to_change)
            {
                if (!this.is_horizontal && !shift_down)
                {
                    this.slider.decrease();
                    update_cursor_rect();
                    return;
                }
            }
            base.cursor_down(wrap, shift_down);
        }
    }
}
