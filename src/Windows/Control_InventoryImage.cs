/*
 * Draws one 24 px inventory cell: an icon or item, fills for several highlight states, an amount
 * or bag-space label, or a lock when the cell is locked. Most state setters skip unchanged values
 * and otherwise invalidate, so the cell redraws only on real changes. A click reaches
 * ControlImage_clicked, which buzzes for an unusable cell, ignores a locked one, and otherwise
 * raises on_select_ext with the click position. Draw changes the shared window font's scale, color
 * and outline for its labels and puts them back afterwards.
 */
using System;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Game;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
    public class Control_InventoryImage : Control_Selectable {
        #region fields
        public bool locked;

        /// <summary>
        /// Each of the four highlight flags gets its own fill in Draw; later fills are painted over
        /// earlier ones.
        /// </summary>
        private bool _first_selection_for_operation;
        private bool _normal_selection_for_operation;
        private bool _primary_selection_for_operation;
        private bool _secondary_selection_for_operation;

        bool _bag_selected;

        /// <summary>
        /// At zero or less, Draw drops curr_item, so the plain icon path is used.
        /// </summary>
        public int item_amount;

        /// <summary>
        /// if false icon is grayscaled
        /// </summary>
        private bool _usable;
        internal bool show_bag_space;
        internal int bag_slots_occupied;
        internal int bag_slots_total;


        private Color _back_color = new Color(0, 0, 0, 0);
        /// <summary>
        /// -1 means no icon; Draw then shows the empty-cell icon.
        /// </summary>
        int _icon_id = -1;
        /// <summary>
        /// When set, the icon draws in its not-usable form even if usable is true, unless a
        /// removing amount is shown.
        /// </summary>
        internal bool icon_semi_transparent;
        public bool is_category;

        /// <summary>
        /// Set through set_item_for_durability; while present, Draw uses item drawing instead of
        /// icon_id.
        /// </summary>
        public Game_BaseItem curr_item;

        /// <summary>
        /// Draws one extra overlay icon on top of everything else.
        /// </summary>
        public bool chosen_as_first_item_to_interact;
        #endregion

        #region interface
        public bool first_selection_for_operation
        {
            get { return _first_selection_for_operation; }
            set
            {
                if (value == _first_selection_for_operation)
                    return;
                _first_selection_for_operation = value;
                Invalidate();
            }
        }

        public bool normal_selection_for_operation
        {
            get { return _normal_selection_for_operation; }
            set
            {
                if (value == _normal_selection_for_operation)
                    return;
                _normal_selection_for_operation = value;
                Invalidate();
            }
        }

        public bool primary_selection_for_operation
        {
            get { return _primary_selection_for_operation; }
            set
            {
                if (value == _primary_selection_for_operation)
                    return;
                _primary_selection_for_operation = value;
                Invalidate();
            }
        }

        public bool secondary_selection_for_operation
        {
            get { return _secondary_selection_for_operation; }
            set
            {
                if (value == _secondary_selection_for_operation)
                    return;
                _secondary_selection_for_operation = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Does this control show it is the select bag
        /// </summary>
        public bool bag_selected
        {
            get { return _bag_selected; }
            set
            {
                if (value == _bag_selected)
                    return;

                // Turning the flag on first clears it on every Control_InventoryImage sibling, so
                // at most one cell in the parent shows as the selected bag. The siblings' setters
                // receive false and do not recurse further.
                if (value)
                {
                    foreach (Control child in parent.children)
                    {
                        if (child is Control_InventoryImage)
                        {
                            (child as Control_InventoryImage).bag_selected = false;
                            (child as Control_InventoryImage).Invalidate();
                        }
                    }
                }
                _bag_selected = value;

                Invalidate();
            }
        }

        /// <summary>
        /// Receives the cell and the click position; the constructor adds on_select_callback here.
        /// </summary>
        public event Action<Control, Point> on_select_ext;

        public int icon_id
        {
            get => _icon_id;
            set
            {
                if (_icon_id == value)
                    return;
                _icon_id = value;
                Invalidate();
            }
        }

        public bool usable
        {
            get { return _usable; }
            set
            {
                if (_usable == value)
                    return;
                _usable = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Icons used for an empty cell and for a locked cell.
        /// </summary>
        private int empty_icon_id = 704;
        private int locked_icon_id = 705;

        public virtual Color back_color
        {
            get => _back_color;
            protected set { _back_color = value; }
        }
        #endregion
        #region constructor
        public Control_InventoryImage(string filename, string folder, int icon_id, int amount,
            Action<string, Point> callback_ok, 
            Action<Control, Point> on_select_callback,
            bool locked=false, bool usable=true)
        {
            width = 24;
            height = 24;

            this.icon_id = icon_id;
            this.locked = locked;
            this.selectable = true;
            // Sets the field directly, skipping the property's invalidate.
            this._usable = usable;
            this.item_amount = amount;
            clicked_handler += ControlImage_clicked;

            on_select_ext += on_select_callback;
        }

        private void ControlImage_clicked(object sender, EventClickArgs arg)
        {
            // Usability is checked first, so a cell that is both locked and unusable still buzzes.
            if (!usable)
            {
                Sound.play_buzzer();
                return;
            }
            if (locked)
                return;

            on_select_ext?.Invoke(this,arg.click_pos);
        }
        #endregion

        #region methods

        protected override void on_selection_changed()
        {
            base.on_selection_changed();
            Invalidate(false);
        }

        /// <summary>
        /// Copies this cell's rect, grown with Inflate(2, 2), into the window cursor rect, then
        /// applies the opposite Inflate so global_window_rect keeps its size. A forced call skips
        /// the selectable, selected and active checks.
        /// </summary>
        public override void update_cursor_rect_after_selection_change(bool forced = false)
        {
            if ((selectable && selected && active) || forced)
            {
                global_window_rect.Inflate(2, 2);

                window.cursor_rect.set(global_window_rect);

                global_window_rect.Inflate(-2, -2);
            }
        }

        public void set_amount(int a)
        {
            item_amount = a;
            Invalidate(false);
        }

        internal override void Draw(Rect draw_rect)
        {
            if (!visible)
                return;

            base.Draw(draw_rect);

            // A locked cell draws only the lock icon: no highlights, icon or amount.
            if (locked)
            {
                window.draw_icon(locked_icon_id, draw_rect.x, draw_rect.y, window.back_opacity >= 200);
                return;
            }

            if (bag_selected)
            {
                // Each fill extends 3 px past the cell on every side, so a 24 px cell gets a 30 px
                // fill.
                var r = new Rect(draw_rect.x - 3, draw_rect.y - 3, draw_rect.width + 6, draw_rect.height + 6);
                window.contents.fill_rect(r, new Color(164, 164, 164, 64));
            }

            if (first_selection_for_operation)
            {
                var r = new Rect(draw_rect.x - 3, draw_rect.y - 3, draw_rect.width + 6, draw_rect.height + 6);
                window.contents.fill_rect(r, new Color(64, 64, 64, 64));

            }

            if (normal_selection_for_operation)
            {
                var r = new Rect(draw_rect.x - 3, draw_rect.y - 3, draw_rect.width + 6, draw_rect.height + 6);
                window.contents.fill_rect(r, new Color(64, 64, 64, 64));
            }

            if (primary_selection_for_operation)
            {
                var r = new Rect(draw_rect.x - 3, draw_rect.y - 3, draw_rect.width + 6, draw_rect.height + 6);
                window.contents.fill_rect(r, new Color(190, 190, 190, 196));
            }

            if (secondary_selection_for_operation)
            {
                var r = new Rect(draw_rect.x - 3, draw_rect.y - 3, draw_rect.width + 6, draw_rect.height + 6);
                window.contents.fill_rect(r, new Color(250, 250, 0, 196));
            }

            bool is_usable = true;
            // A zero or negative amount clears curr_item, so an emptied slot falls back to the
            // icon path.
            if (this.item_amount <= 0)
                curr_item = null;

            if (curr_item != null)
            {
                // The icon draws in its usable form when the cell is usable and not
                // semi-transparent, or whenever a removing amount is shown.
                is_usable = (!icon_semi_transparent && _usable) || this.show_removing_amount;
                window.draw_item_icon(curr_item, draw_rect.x, draw_rect.y,
                    enabled: is_usable);
            }
            else
            {
                // A negative icon_id draws the empty-cell icon; an icon id of 0 draws nothing.
                int icon_to_use = empty_icon_id;
                if (icon_id >=0)
                {
                    icon_to_use = icon_id;

                    is_usable = (!icon_semi_transparent && _usable) || this.show_removing_amount;
                }

                if (icon_to_use > 0)
                    window.draw_icon(icon_to_use, draw_rect.x, draw_rect.y, is_usable);
            }

            // Category cells always show the raw amount, including 0 and 1.
            if (is_category)
            {
                window.contents.font.scale = 0.5f;
                window.draw_text(
                    draw_rect.right - 12, draw_rect.bottom - 12, 12, 12,
                    this.item_amount.ToString(), align: 0);
                window.contents.font.scale = 1f;
            }
            else
            {                
                if (show_removing_amount)
                {
                    window.contents.font.scale = 0.5f;
                    window.contents.font.color = new Color(0, 250, 0, 250);
                    // Shows the current and removed amounts in green, e.g. amount 5 removing 2
                    // reads x5-2.
                    window.draw_text(
                        draw_rect.right - 24, draw_rect.bottom - 12, 24, 12,
                        "x"+this.item_amount.ToString()+"-"+removing_amount.ToString(),
                        align: 2);
                    window.contents.font.color = window.normal_color;
                    window.contents.font.scale = 1f;
                }
                else
                { 
                    // Plain amounts appear only above 1. For an unusable cell they are gray with
                    // no outline, and the color and outline are restored right after.
                    if (item_amount > 1)
                    {
                        if (!usable)
                        {
                            window.contents.font.color = new Color(128, 128, 128, 128);
                            window.contents.font.outline = false;
                        }


                        window.contents.font.scale = 0.5f;
                        window.draw_text(
                            draw_rect.right - 12, draw_rect.bottom - 12, 12, 12,
                            "x" + this.item_amount.ToString(), align: 0);
                        window.contents.font.scale = 1f;

                        if (!usable)
                        {
                            window.contents.font.color = window.normal_color;
                            window.contents.font.outline = true;
                        }


                    }
                }
            }

            // Shows occupied over total cells below the icon, e.g. 3/12.
            if (show_bag_space)
            {
                window.contents.font.scale = 0.5f;
                window.draw_text(
                    draw_rect.right - 24, draw_rect.bottom - 8, 24, 12,
                    bag_slots_occupied.ToString() + "/" + bag_slots_total.ToString(),
                    align: 1);
                window.contents.font.scale = 1f;
            }

            if (chosen_as_first_item_to_interact)
                window.draw_icon(651, draw_rect.x, draw_rect.y, true);
        }

        internal void set_item_for_durability(Game_BaseItem item)
        {
            curr_item = item;
            Invalidate(false);
        }

        public override string ToString()
        {
            return "InventoryImage Item: " + curr_item;
        }

        bool show_removing_amount;
        int removing_amount;

        /// <summary>
        /// Called on every cell by the table's reset_first_selection_graphic.
        /// </summary>
        public void hide_removing_amount()
        {
            show_removing_amount = false;
            removing_amount = 0;
            Invalidate(false);
        }

        /// <summary>
        /// While shown, the amount label changes to the removal form and the icon draws as usable.
        /// </summary>
        public void view_removing_amount(int amount)
        {
            show_removing_amount = true;
            removing_amount = amount;
            Invalidate(false);
        }

        #endregion
    }
}
