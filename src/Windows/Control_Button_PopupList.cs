/*
 * A labelled button that shows the current value of a setting and opens a pick-list popup to
 * change it. The value is read through the getter and written through the setter, so the control
 * holds no value of its own. There are two modes. When setup receives IListItem objects, values
 * are list_id numbers and slot 0 is a null "unassigned" entry. With plain objects, values are
 * positions in the item sequence. setup must run before the button is used, because only setup
 * creates it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
    class Control_Button_PopupList : Control
    {
        Control_Label label;
        public Control_Button button;

        /// <summary>
        /// In IListItem mode this holds the same list as ilist_list, so popup positions and
        /// ilist_list positions line up.
        /// </summary>
        IEnumerable<object> items;

        /// <summary>
        /// Returns a list_id in IListItem mode and an item position in plain mode; make_button_name
        /// and crea_lista both read it on every call.
        /// </summary>
        protected Func<int> getter;
        Action<int> setter;

        Window_Pop_List window_popList;
        bool oneliner;
        private List<IListItem> ilist_list;
        /// <summary>
        /// Collected by disable_choice and handed to each new popup as its disallowed options;
        /// duplicates are kept.
        /// </summary>
        private List<int> disabled_choices;
        public string element_0_description
        {
            set
            {
                // Replaces every override with a single entry, so only the name for id or position
                // 0 stays overridden.
                _name_overrides=new string[]{value};
                make_button_name();
            }
        }

        public string [] name_overrides
        {
            set
            {
                _name_overrides=value.ToArray();
                make_button_name();
            }
        }

        /// <summary>
        /// Entry n is the caption shown for id or position n, and entry 0 is also used for null
        /// items, so the array is expected to hold at least one entry.
        /// </summary>
        string [] _name_overrides=new string[]{"None"};

        public bool show_search=true;
        public Control_Button_PopupList(Func<int> getter, Action<int> setter, bool oneliner=false, string [] overrides=null)
        {
            if(overrides != null)
                _name_overrides = overrides.ToArray();

            this.oneliner = oneliner;
            this.getter = getter;
            this.setter = setter;
        }


        public Control_Button_PopupList(string label, IListItem[] items, Func<int> getter, Action<int> setter, bool oneliner=false, string [] overrides=null)
        {
            if(overrides != null)
                _name_overrides = overrides.ToArray();

            this.oneliner = oneliner;
            this.getter = getter;
            this.setter = setter;

            setup(label, items);
        }

        public void setup(string label, IListItem[] items)
        {
            // We have to push null to the 1st position in some objects which have it as
            // "unassigned value" eg. Known_Monsters_To_Player
            // id=0 means unassigned.
            ilist_list = new List<IListItem>(items);
            // If the first item has a positive id, the null is inserted in front: ids 1,2,3 become
            // null,1,2,3. Otherwise the first item (null, id 0 or a negative id) is overwritten:
            // ids 0,1,2 become null,1,2. An empty array becomes a single null.
            if (ilist_list.Count > 0)
            {
                if (ilist_list[0] != null && ilist_list[0].list_id > 0)
                    ilist_list.Insert(0, null);
                else
                    ilist_list[0] = null;
            }
            else if (ilist_list.Count == 0)
                ilist_list.Add(null);

            setup(label, ilist_list);
        }

        public Control_Button_PopupList(string label, IEnumerable<object> items, Func<int> getter, Action<int> setter, bool oneliner=false)
        {
            this.oneliner = oneliner;
            this.getter = getter;
            this.setter = setter;

            setup(label, items);
        }

        /// <summary>
        /// Only items is replaced; if ilist_list was set by an IListItem setup, make_button_name
        /// still looks values up there.
        /// </summary>
        public void set_items(List<string> items)
        {
            this.items = items;

            make_button_name();
            Invalidate();
        }

        void setup(string label, IEnumerable<object> items)
        {
            if(label != null)
            {
                // An existing label is retitled even with an empty string, while an empty string
                // never creates a new label.
                if (this.label != null)
                {
                    this.label.text = label;
                    this.label.height = line_height;
                }
                else if(label != "")
                {
                    this.label = new Control_Label(label[0].ToString().ToUpper() + label.Substring(1), 0);
                    this.label.height = line_height;
                    add_child(this.label);
                }
            }
            this.items = items;


            // On a repeated setup the same button is reused and only rebound and repositioned, so
            // it is not added as a child twice.
            if (button != null)
            {
                button.setup("", clicked_callback);
                make_button_name();

                // With no label the button sits at 0,0; in one-line mode it starts 6 pixels right
                // of the label; otherwise it is indented 6 and placed one line below the label.
                button.x = string.IsNullOrWhiteSpace(label) ? 0 : oneliner ? this.label.right + 6 : 6;
                button.y = string.IsNullOrWhiteSpace(label) || oneliner ? 0 : line_height;
                button.height = line_height;
                height = button.bottom;
                return;
            }
            button = new Control_Button("", clicked_callback);
            make_button_name();


            button.x = string.IsNullOrWhiteSpace(label) ? 0 : oneliner ? this.label.right + 6 : 6;
            button.height = line_height;
            button.y = string.IsNullOrWhiteSpace(label) || oneliner ? 0 : line_height;
            height = button.bottom;

            add_child(button);
        }

        internal void disable_choice(int v)
        {
            if (disabled_choices == null)
                disabled_choices = new List<int>();

            disabled_choices.Add(v);
        }

        public override void dispose()
        {
            ilist_list?.Clear();
            ilist_list = null;
            items = null;
            base.dispose();
        }

        /// <summary>
        /// -1 means unset; setting either weight forces an unset partner to 1, so label_weight = 1
        /// alone gives a 50/50 split.
        /// </summary>
        float _button_weight = -1;
        float _label_weight = -1;

        public float label_weight
        {
            set
            {
                _label_weight = value;
                if (_button_weight <= 0)
                    _button_weight = 1;

                refresh_width_of_components();
            }
        }
        public float button_weight
        {
            set
            {
                _button_weight = value;
                if (_label_weight <= 0)
                    _label_weight = 1;

                refresh_width_of_components();
            }
        }
        public override int width
        {
            get => base.width;
            set
            {
                base.width = value;
                refresh_width_of_components();
            }
        }

        void refresh_width_of_components()
        {
            // Stacked layout or no label: the button takes the full width.
            if (oneliner == false || label == null)
                button.x = 0;
            else
            {
                if (_label_weight > 0 && _button_weight > 0)
                {
                    // Example: width 300 with label weight 1 and button weight 2 gives a label 100
                    // wide, and the button starts at label.right + 6.
                    float all_weights = _label_weight + _button_weight;

                    float label_percent = _label_weight / all_weights;

                    label.width = (int)(width * label_percent);
                }
                else
                    label.width = Math.Min((width - 6) / 3, 120);

                button.x = label.right + 6;
            }

            button.width = width - button.x;
        }

        public override int height
        {
            get => base.height;
            set
            {
                base.height = value;
                // The button never grows past one line; in stacked layout it drops an extra lx
                // below the label once the height fits two lines plus lx.
                button.height = Math.Min(line_height, value);

                if (oneliner == false && label != null)
                {
                    if(height >= 2 * line_height + lx)
                        button.y = line_height + lx;
                    else
                        button.y = line_height;
                }
            }
        }

        public void make_button_name()
        {
            object item = null;
            int current_index = getter();
            if (ilist_list != null)
            {
                // Null entries are skipped, so the placeholder never matches and id 0 usually
                // finds no item.
                item = ilist_list.FirstOrDefault(x=> x != null ? x.list_id== current_index : false);
            }
            else if(items!=null)
                item=items.ElementAtOrDefault(current_index);

            if (item != null)
            {
                button.label = make_name(item);
                return;
            }

            // When nothing matched (for example id 0, or a position past the end), the caption
            // falls back to the override for that number, then to "None".
            string res = _name_overrides.ElementAtOrDefault(current_index);
            if (res == null)
                button.label = "None";
            else
                button.label = res;
        }

        /// <summary>
        /// The next make_button_name call, after a popup OK, setup or set_items, replaces this
        /// text.
        /// </summary>
        public void force_label(string text)
        {
            button.label = text;
        }

        private bool clicked_callback(Point arg)
        {
            if(ApplicationSettings.is_editor==false)
                Sound.play_ok();

            crea_lista();
            return true;
        }

        void crea_lista()
        {
            int list_height = 512;

            if (items == null)
                items = new List<string> { "NULL" };

            int count = items.Count();
            // Short lists get a fitted height. With line_height 20 and lx 4, 10 items give 10*20 +
            // 60 + 16 = 276, or 300 with the search row. Longer lists keep 512. The result is then
            // capped to the render height divided by the viewport zoom.
            if (count * line_height < 512 - 2 * line_height)
            {
                list_height = Math.Max(1, count) * line_height + 3 * line_height + 4 * lx;
                if(show_search)
                    list_height = Math.Max(1, count) * line_height + 4 * line_height + 5 * lx;
            }
 
            float b_zoom=1;
            if(window!=null && window.viewport!=null && window.viewport.zoom!=1)
            {
                b_zoom=window.viewport.zoom;
            }

            list_height = Math.Min((int)((float)GraphicSettings.render_height / b_zoom), list_height);

            List<string> names = items.Select(x => make_name(x)).ToList();
            int index = 0;
            if (ilist_list != null)
            {
                int item_id = getter();
                // FindIndex returns -1 when the current id matches no entry, such as the null
                // placeholder.
                index=ilist_list.FindIndex(x=>x != null ? x.list_id==item_id: false);
            }
            else
                index = getter();

            var text = label?.text;
            // In the editor an unlabelled list is titled with the type name of its first non-null
            // item.
            if (text == null && ApplicationSettings.is_editor)
            {
                var tmp_obj = items.FirstOrDefault(x => x != null);
                
                if (tmp_obj != null)
                    text = tmp_obj.GetType().Name;
            }

            string longest = "";

            // The longest name is chosen by character count and then measured, so it approximates
            // the widest row.
            if (ilist_list != null)
                longest = ilist_list.OrderByDescending(x => x?.list_name?.Length??0).FirstOrDefault()?.list_name??"";
            else
                longest = names.OrderByDescending(x => x?.Length??0).FirstOrDefault() ?? "";

            Action callback = handle_edit_pressed;
            // In IListItem mode element 0 is the null placeholder, so element 1 decides whether
            // the edit callback is offered.
            var item = items.ElementAtOrDefault(0) ?? items.ElementAtOrDefault(1);
            if (item as IListItem == null)
                callback = null;

            int wl = window.measure_text_ex(longest, -1).x;

            // The width is at least 228, the button width plus 16, or the measured text plus 18,
            // capped at the larger of 720 and the render width less 64. Example: render width
            // 1280, text 300 and button 200 give 318.
            int width = Math.Min(Math.Max(720, GraphicSettings.render_width - 64), Math.Max(228, Math.Max(button.width + 12 + 4, wl + 18)));

            int old_lh = GraphicSettings.default_line_height;
            // The popup is built with this control's line height and the global default is
            // restored right after, so other windows are unaffected.
            GraphicSettings.default_line_height = line_height;
            window_popList = new Window_Pop_List(text, width, list_height, 
                names, index, ilist_list, callback, show_search);
            GraphicSettings.default_line_height = old_lh;

            if(disabled_choices!=null)
                window_popList.disallowed_options = disabled_choices.ToArray();
            if (ilist_list != null)
            {
                window_popList.ok_clicked += () =>
                        {
                            if(ilist_list!=null)
                                setter(ilist_list.ElementAtOrDefault(window_popList.selectedIndex)?.list_id??0);

                            make_button_name();
                            Invalidate();
                        };
            }
            else
            {
                window_popList.ok_clicked += () =>
                {
                    setter(window_popList.selectedIndex);
                    make_button_name();
                    Invalidate();
                };
            }

            window.show_popup(window_popList);

            // The popup is centred on the button and clamped inside the viewport; a popup taller
            // than the window is centred vertically in the viewport instead.
            int my_x = button.x_in_viewport + button.width / 2 - window_popList.width / 2;
            int my_y = button.y_in_viewport + button.height/2 - window_popList.height / 2;
            if(window_popList.height > window.height)
            {
                my_y = (window.viewport_height - window_popList.height) / 2;
            }

            window_popList.x = Math.Max(0, Math.Min(window.viewport_width - window_popList.width, my_x));
            window_popList.y = Math.Max(0, Math.Min(window.viewport_height - window_popList.height, my_y));

            if (window.viewport != null && window.viewport.zoom != 1)
            {
                // Under zoom the clamped y is discarded and the popup is aligned with the window's
                // top.
                window_popList.y = window.y;
            }
        }

        public override void add_hint(string hint, bool text_under_control = false, int opacity = 164)
        {
            // The caller's opacity is ignored and 164 is always passed.
            base.add_hint(hint, text_under_control, 164);
        }

        void handle_edit_pressed()
        {
            // While the search box has focus the edit key is ignored.
            if (window_popList.control_search_selected)
                return;

            object r = items.ElementAtOrDefault(window_popList.selectedIndex);
            if (r as IListItem == null)
            {
                Sound.play_buzzer();
                return;
            }
        }

        void refresh(object newItem)
        {
            if (ilist_list != null)
            {
                // selectedIndex must be a valid position in ilist_list, and newItem must be an
                // IListItem or the cast throws; the search filter is then reapplied to the rebuilt
                // names.
                ilist_list[window_popList.selectedIndex] = (IListItem)newItem;
                var names = ilist_list.Select(x => make_name(x)).ToList();
                window_popList.setup_list(names, ilist_list);
                window_popList.apply_search();
            }
            else if (items != null)
            {
                var names = items.Select(x => make_name(x)).ToList();
                window_popList.setup_list(names, ilist_list);
            }
        }

        string make_name(object arg)
        {
            // Non-IListItem values use ToString, and null uses override 0, which is "None" by
            // default.
            if (arg is IListItem == false)
            {
                if (arg != null)
                    return arg.ToString();
                return _name_overrides[0];
            }

            IListItem item = (IListItem)arg;

            // With the default single override, id 0 shows "None" and id 5 shows "5: " followed by
            // its coloured name.
            if (item.list_id >= _name_overrides.Length)
                return item.list_id + ": " + item.ToStringEx(ListDisplayMode.ColorName);

            return _name_overrides[item.list_id];
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            base.Draw(parent_rect_globals);
        }
    }
}
