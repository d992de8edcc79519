/*
 * Three of these classes are small popup dialogs built on Window_DB_Popup: a number entry, a
 * yes/no confirmation, and a remove confirmation whose OK button unlocks after a delay.
 * Window_Pop_List shows a list with a search box. Each search rebuilds the visible rows and keeps
 * elements_id_after_research, which maps each shown row back to its index in the full list;
 * selection, disabled rows and the OK state all go through that map. Window_Pop_Text edits plain
 * text, or a LocString when localization is on. For a LocString, one language slot edits the key
 * and the other slots edit the translation lines for that language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Base;

namespace PELRILOR.Windows
{
    public class Window_Pop_IntValue : Window_DB_Popup
    {
        /// <summary>
        /// Held one below the value the caller passed in; clicked_OK adds the one back before
        /// reporting.
        /// </summary>
        int current_value;
        const int def_width = 264;
        const int def_height = 56;
        Action<int> result_management;


        string prompt;
        int min;
        int max;
        public Window_Pop_IntValue(string prompt, int current_value, Action<int> result_management, 
            int min = 0, int max = int.MaxValue)
            : base(def_width, def_height + 24)
        {
            this.prompt = prompt;
            // Given 5, this stores 4, and an unchanged OK reports 4 + 1 = 5 to the callback.
            this.current_value = current_value - 1; //Added because NumBoxes will by default be one off
            this.result_management = result_management;
            this.min = min;
            this.max = max;
            setup(null);
        }
        

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);
            // The int box reads and writes current_value through these lambdas and limits it to
            // min..max, so the callback sees the edited value only when OK is clicked.
            add_control(new Control_Intbox(prompt, () => current_value, i => current_value = i,min, max, true)
            {
                x = lx,
                y = lx,
                width = width_with_spacing,
                height = height_with_spacing,
            },  int.MinValue);
        }
        public override bool clicked_OK()
        {
            result_management(current_value + 1);
            return base.clicked_OK();
        }
    }
    public class Window_Pop_List : Window_DB_Popup
    {
        int original_selection;
        
        Control_ListBox listbox;
        Control_TextboxLabel textbox_search;

        string labeltext;
        System.Collections.Generic.List<string> listToVis;

        bool show_search;
        System.Collections.Generic.List<string> listToSearch;
        System.Collections.Generic.List<IListItem> ilistItemsToSearch;

        int[] elements_id_after_research;
        Control_Label label;
        public bool show_descriptions_on_select;
        /// <summary>
        /// Returns the full-list index of the highlighted row by mapping it through the search
        /// result, or -1 when the search left no rows.
        /// </summary>
        public int selectedIndex
        {
            get
            {
                if (elements_id_after_research.Count() > 0)
                {
                    return elements_id_after_research[listbox.selectedIndex];
                }
                return -1;
            }
        }
        /// <summary>
        /// Row position within the filtered list, not an index into the full list.
        /// </summary>
        public int selectedIndexUnfiltered
        {
            get
            {
                return listbox.selectedIndex;
            }
        }
        public string selectedItem
        {
            get
            {
                // If the row map has not been built yet, or is too short for the current row, the
                // list is refiltered with an empty search before the lookup so the index is in
                // range.
                if (elements_id_after_research == null || elements_id_after_research.Length <= listbox.selectedIndex)
                {
                    on_research_changed("");
                }
                return listToVis[elements_id_after_research[listbox.selectedIndex]];
            }
        }

        /// <summary>
        /// After the base paste handling, reruns the filter with the search box's current text so
        /// the rows follow the edited search.
        /// </summary>
        public override void paste_pressed(object clipboard)
        {
            base.paste_pressed(clipboard);   
            if (active)
            {
                apply_search();
            }
        }
        /// <summary>
        /// Does nothing when the window was built without a search box.
        /// </summary>
        public void apply_search()
        {
            if (textbox_search == null)
            {
                return;
            }
            on_research_changed(textbox_search.textbox.text);
        }
        public override void delete_pressed()
        {
            base.delete_pressed();
            if (active)
            {
                apply_search();
            }
        }
        public override object cut_pressed()
        {
            var clip = base.cut_pressed();
            if (active)
            {
                apply_search();
            }
            return clip;
        }
        /// <summary>
        /// Display strings are copied, and a second copy with codes and id prefixes removed is kept
        /// for sorting by name. When there is no search box, focus goes straight to the listbox.
        /// </summary>
        public Window_Pop_List(string labeltext, int width, int height, System.Collections.Generic.List<string> list, int original_selection,
            System.Collections.Generic.List<IListItem> items_for_search,
            System.Action handle_edit_pressed, bool show_search = true)
            : base(width, height)
        {
            this.labeltext = labeltext;
            listToVis = new System.Collections.Generic.List<string>();
            listToVis.AddRange(list);
            this.show_search = show_search;
            listToSearch = listToVis.Select(x => remove_id_and_codes(x)).ToList();
            ilistItemsToSearch = items_for_search;
            
            this.original_selection = original_selection;

            this.handle_edit_pressed = handle_edit_pressed;
            setup();

            if(!show_search)
            {
                Control.ForceSelect(player_index, listbox);
            }
        }
        /// <summary>
        /// This constructor passes no searchable items, so searches fall back to plain substring
        /// matching on the display text.
        /// </summary>
        public Window_Pop_List(int width, int height, System.Collections.Generic.List<string> list, int original_selection = 0)
            : base(width, height)
        {
            listToVis = new System.Collections.Generic.List<string>();
            listToVis.AddRange(list);
            listToSearch = listToVis.Select(x => remove_id_and_codes(x)).ToList();
            this.original_selection = original_selection;
            show_search = true;
            setup();
            Control.ForceSelect(player_index, listbox);
        }
        /// <summary>
        /// Removes backslash codes made of capital letters with an optional bracketed number list,
        /// then drops anything up to and including the first ": ". For example, "012: \C[2]Potion"
        /// becomes "012: Potion" and then "Potion". A ": " at position 0 is kept, because the cut
        /// needs splitter &gt; 0.
        /// </summary>
        public static string remove_id_and_codes(string v)
        {
            v = v.gsub(@"\\+[A-Z][A-Z]*(\[\d+(\,\d+)*\])?", "");
            int splitter = v.IndexOf(": ");
            if (splitter > 0)
            {
                return v.Substring(splitter + 2);
            }
            return v;
        }

        protected override void make_controls_list(object ext)
        {
            // The extra button list is cleared first so that a rebuild through setup does not add
            // a second Edit button.
            extra_button_definitions.Clear();
            if (handle_edit_pressed != null)
            {
                extra_button_definitions.Add(Tuple.Create("Edit", (Action)edit_button_pressed));
            }

            base.make_controls_list(ext);
            
            // Label, search box and listbox are stacked from the top, each taking a line_height
            // plus an lx gap. The listbox takes whatever height is left above the OK button.
            int y = lx;

            if (labeltext != null)
            {
                label = new Control_Label(labeltext, 0, 1f, 1f) { x = 0, y = y, width = contents_width, height = line_height, };
                y += lx + line_height;
            }
            
            if (show_search)
            {
                //search box
                textbox_search = new Control_TextboxLabel("Search", () => "", on_research_changed, true, false, 1, 128)
                {
                    x = 0,
                    y = y,
                    width = contents_width,
                    height = line_height
                };
                textbox_search.tab_index = 0;
                add_control(textbox_search);
                y += lx + line_height;
            }
            listbox = new Control_ListBox()
            {
                x = 6,
                y = y,
                width = contents.width - 12,
                height = ok_button.y - y - lx,
                tab_index = 1,
                allow_text_formatting = true,
                list = listToVis.ToList(),
            };
            listbox.selectionChanged += on_SelectedChanged;
            // The selection is set before the first filter pass, and on_research_changed then
            // reselects the row that holds original_selection.
            listbox.selectedIndex = original_selection;
            
            listbox.doubleClick += CLB_doubleClick;

            if (label != null)
            {
                add_control(label);
            }
            add_control(listbox);

            // Builds the row map and the shown rows for the empty search, so every item is listed
            // in its original order.
            on_research_changed("");
        }

        System.Action handle_edit_pressed;
        void edit_button_pressed()
        {
            handle_edit_pressed?.Invoke();
        }
        /// <summary>
        /// The listbox row number is restored after refiltering, not the item, so a different item
        /// can end up selected if the rows moved.
        /// </summary>
        public void setup_list(System.Collections.Generic.List<string> nameList, System.Collections.Generic.List<IListItem> itemList)
        {
            var i = listbox.selectedIndex;
            listToVis = new List<string>();
            listToVis.AddRange(nameList);
            ilistItemsToSearch = itemList;
            listToSearch = listToVis.Select(x => remove_id_and_codes(x)).ToList();
            // Keeps the current search text, and uses an empty search when there is no search box.
            on_research_changed(textbox_search?.textbox.text ?? "");
            listbox.refresh_scrollbar();
            listbox.selectedIndex = i;
            refresh();
        }
        void CLB_doubleClick(int arg1, string arg2)
        {
            on_accept_pressed();
        }

        internal Control_ListBox control_listbox => listbox;
        internal bool control_search_selected => textbox_search != null && textbox_search.selected;

        int[] disallowed_indexes;
        internal int[] disallowed_options
        {
            get
            {
                return disallowed_indexes;
            }
            set
            {
                disallowed_indexes = value;
                refresh_disabled_rows();
                refresh_ok_enabled();
            }
        }
        // The listbox greys rows as shown, so each disallowed full-list index is given to it as its
        // row after the search.
        void refresh_disabled_rows()
        {
            // Each disallowed full-list index is looked up in the row map, and indexes that are
            // filtered out are dropped. For example, with rows mapped as [4, 7, 9] and disallowed
            // {7, 2}, row 1 is greyed.
            listbox.disabled_options = disallowed_indexes?.Select(id => Array.IndexOf(elements_id_after_research, id)).Where(row => row >= 0).ToArray();
            listbox.Invalidate(false);
        }
        void on_research_changed(string string_to_research)
        {
            //On new searches we reset, and readd the choices that are acceptable
            //It's more direct and simple
            //Performance gain isn't number one priority
            
            string_to_research = string_to_research.ToLowerInvariant();
            
            // Starts with every index of the full list and narrows it only when the search has
            // non-blank text.
            IEnumerable<int> ids = listToVis.Count.Times(); 
            if(!string.IsNullOrWhiteSpace(string_to_research))
            {
                if(ilistItemsToSearch != null)
                {
                    // With searchable items the matching is left to FilterHelper; without them a
                    // case-insensitive substring test on the display string is used.
                    ids = FilterHelper.Filter_IListItem(string_to_research, ilistItemsToSearch, listToVis);
                }
                else
                {
                    ids = ids.Where(index => listToVis[index].ToLowerInvariant().Contains(string_to_research));
                }
            }
            //The sorting is super useful to show wha the player is actually looking for
            var listOfElements = ids.ToList();
            // Only a non-empty search sorts the results, so an empty search keeps list order. A
            // whitespace-only search is sorted but not filtered.
            if (listOfElements.Count > 0 && !string.IsNullOrEmpty(string_to_research))
            {
                listOfElements.Sort(compare_elements);
            }
            listbox.list.Clear();
            foreach(var id in listOfElements)
            {
                listbox.list.Add(listToVis[id]);
            }
            elements_id_after_research = listOfElements.ToArray();
            refresh_disabled_rows();

            // After each search the row holding original_selection is chosen again, or the first
            // row if it was filtered out. When no rows remain the selection becomes -1.
            if (elements_id_after_research.Count() > 0)
            {
                int last_selection_index = -1;
                if(original_selection >= 0)
                {
                    last_selection_index = listOfElements.IndexOf(original_selection);
                }
                listbox.selectedIndex = Math.Max(last_selection_index, 0);
            }
            else
            {
                listbox.selectedIndex = -1;
            }
            refresh();
        }

        /// <summary>
        /// Sort order for search results: full-list index 0 always goes last, then the "None" and
        /// blank cleaned names, and the rest are ordered by cleaned name with ties broken by index.
        /// For example, cleaned names {1:"Sword", 2:"Axe", 3:"None"} sort as 2, 1, 3.
        /// </summary>
        private int compare_elements(int a, int b)
        {
            if (a == 0)
            {
                return 1;
            }
            if (b == 0)
            {
                return -1;
            }
            var aName = listToSearch[a];
            var bName = listToSearch[b];
            // Equal names compare by index so duplicates keep their list order.
            if (aName == bName)
            {
                return a.CompareTo(b);
            }
            if (aName == "None")
            {
                return 1;
            }
            if (bName == "None")
            {
                return -1;
            }
            if (string.IsNullOrWhiteSpace(aName))
            {
                return 1;
            }
            if (string.IsNullOrWhiteSpace(bName))
            {
                return -1;
            }
            return aName.CompareTo(bName);
        }

        /// <summary>
        /// Each selection change rechecks whether OK may be enabled, because a disallowed row can
        /// become selected.
        /// </summary>
        void on_SelectedChanged(int index, string selectedName)
        {
            listbox.Invalidate(false);
            refresh_ok_enabled();
            
            if(show_descriptions_on_select && ilistItemsToSearch != null)
            {
                // Maps the row to its full-list index. An out-of-range row gives -1, for which
                // ElementAtOrDefault returns null and no description is shown.
                var item = ilistItemsToSearch.ElementAtOrDefault(elements_id_after_research != null && index >= 0 && index < elements_id_after_research.Length ? elements_id_after_research[index] : -1);
                if (item is BaseItem)
                {
                    show_feedback(((BaseItem)item).description, 1.5f, default(Microsoft.Xna.Framework.Point), 164);
                }
            }
        }

        private void refresh_ok_enabled()
        {
            if (disallowed_options != null)
            {
                // disallowed_options holds full-list indexes, so the selected row is mapped back
                // to its index in the full list.
                ok_button.active = !disallowed_options.Contains(selectedIndex);
            }
            else
            {
                ok_button.active = true;
            }
        }
        /// <summary>
        /// Ignored while the search box has focus. When the selected full-list index has no item,
        /// the buzzer plays.
        /// </summary>
        internal void default_handle_edit()
        {
            if (control_search_selected)
            {
                return;
            }
            var item = ilistItemsToSearch.ElementAtOrDefault(selectedIndex);
            if (item == null)
            {
                Sound.play_buzzer();
                return;
            }
        }

        /// <summary>
        /// Running setup again rebuilds the controls, which adds or removes the Edit button to
        /// match the new handler.
        /// </summary>
        internal void set_handle_edit(System.Action default_handle_edit)
        {
            handle_edit_pressed = default_handle_edit;
            setup();
        }
    }
    /// <summary>
    /// A confirmation whose OK button stays disabled for the first 30 updates, so it cannot be
    /// accepted at once.
    /// </summary>
    public class Window_Pop_RemoveConfirm : Window_DB_Popup
    {
        string prompt;
        int counter = 30;

        public Window_Pop_RemoveConfirm(string prompt, int width, int height)
            : base(width, height)
        {
            this.prompt = prompt;
            setup();
            // Cancel comes first in tab order, so the default focus is on backing out.
            cancel_button.tab_index = 0;
            ok_button.tab_index = 1;
            ok_button.active = false;
        }
        public override void update()
        {
            // The counter keeps going below zero, and OK is enabled only on the update where it
            // reaches exactly 0.
            counter--;
            if (counter == 0)
            {
                ok_button.active = true;
            }
            base.update();
        }

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);
            int y = 2 * lx;

            add_control(new Control_Label(prompt, 1, 1f, 1f) { y = y, }, int.MinValue);
        }
    }
    public class Window_Pop_Confirm : Window_DB_Popup
    {
        /// <summary>
        /// The suppress flags must be set before setup, because setup builds the base buttons. The
        /// prompt reaches make_controls_list as the ext argument.
        /// </summary>
        public Window_Pop_Confirm(string prompt, int width, int height, bool has_ok_button = true, bool has_cancel_button = true)
            : base(width, height)
        {
            this.suppress_ok_button = !has_ok_button;
            this.suppress_cancel_button = !has_cancel_button;
            setup(prompt);
        }

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);
            int y = 2 * lx;

            add_control(new Control_Label(ext.ToString(), 1, 1f, 1f) 
            { 
                y = y, 
                allow_formatting = true,
            }, int.MinValue);
        }
    }
    public class Window_Pop_Text : Window_DB_Popup
    {
        internal Control_Textbox textbox;
        Control_Textbox keybox;
        /// <summary>
        /// Static, so the chosen language stays the same across every text popup opened afterwards.
        /// Lang_Default selects key editing and any other index selects that language's text.
        /// </summary>
        static int lang = Lang_System;
        const int Lang_Default = 0;
        const int Lang_System = 2;

        LocString locstring;
        bool allow_localization;
        int display_lines;
        int prompt_lines = 1;
        int max_chars;
        int max_lines;
        string starting_value;
        bool big_buttons;
        public LocalDictionary[] BackupDictionaries { get; private set; }
        string prompt;

        public Window_Pop_Text(string prompt, string starting_value, int max_chars, int max_lines = 1,
            bool allow_localization = false, bool autowrap = false)
        {
            // The prompt row is made taller when the touch-friendly UI is on.
            big_buttons = Input.InputManager.touch_friendly_ui;

            int prompt_height = line_height;
            if (big_buttons)
            {
                prompt_height = big_buttons_height;
            }

            this.prompt = prompt;
            this.starting_value = starting_value;
            this.allow_localization = allow_localization;
            // The textbox is drawn at most 4 lines tall, however many lines it accepts.
            display_lines = Math.Min(max_lines, 4);
            this.max_chars = max_chars;
            this.max_lines = max_lines;

            // Without autowrap the space is the textbox lines plus two. For example, max_lines 1
            // gives 3 lines, so the height is 72 + prompt_height + 4 * lx.
            int lines = display_lines + 2; ;

            if (autowrap)
            {
                // Wraps the prompt to 484 pixels and sizes the window for the number of wrapped
                // lines instead of the fixed two.
                var wrapped_lines = new Font().TextWrap(prompt, 484);
                this.prompt = string.Join("\n", wrapped_lines);
                prompt_lines = wrapped_lines.Count;

                lines = display_lines + 1 + prompt_lines;
            }
            
            initialize(0, 0, 512, (lines * 24) + prompt_height + (lines + 1) * lx);

            if (allow_localization)
            {
                // Edits change the shared localization dictionaries directly, so a copy is taken
                // up front and cancelling puts it back.
                var backup = LocString.Dictionaries.BinaryClone();
                cancel_clicked += () => LocString.Dictionaries = backup;
            }

            setup();
        }

        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);
            int x = lx,
                y = lx;
            if (allow_localization)
            {
                locstring = new LocString(starting_value);

                // Language picker showing one icon per language. Choosing one calls change_lang,
                // which swaps between editing the key and editing text.
                add_control(new Control_Button_PopupList(null, DataBase.system.terms.languages.Select(language => $"\\I[{language.icon_index}]"), () => lang, change_lang, false)
                {
                    x = 4,
                    y = 4,
                    width = 32,
                    height = 32,
                });
                x = last_added_control.right + lx;

                keybox = new Control_Textbox(locstring.key, 1, int.MaxValue)
                {
                    x = last_added_control.right + lx,
                    y = lx,
                    height = prompt_lines * line_height + 4,
                    width = 196,
                };
                keybox.text_changed += Keybox_text_changed;
                // The key is editable only in the default slot, and the textbox is editable only
                // outside it.
                keybox.active = lang == Lang_Default;
                add_control(keybox);
                add_control(new Control_Label(prompt, 0, 1f, 1f)
                {
                    x = keybox.right + lx,
                    y = y,
                    height = 4 + prompt_lines * line_height,
                });
                y = keybox.bottom + lx;
            }
            else
            {
                add_control(new Control_Label(prompt, 0, 1f, 1f)
                {
                    x = lx,
                    y = y,
                    height = 8 + prompt_lines * line_height,
                });
                y = last_added_control.bottom + lx;
            }

            string starting = starting_value;
            if (allow_localization)
            {
                // In the default slot the textbox would be empty, so the system language's text is
                // fetched for display by briefly switching lang and then switching it back.
                if (lang == Lang_Default)
                {
                    lang = Lang_System;
                    starting = get_text();
                    lang = Lang_Default;
                    //constant visual bug where the first time you open this, even if the key itsef is not english
                    //will show the prewritten
                }
                else
                {
                    starting = get_text();
                }
            }

            textbox = new Control_Textbox(starting, max_lines, max_chars)
            {
                x = x,
                y = y,
                height = display_lines * line_height + 4,
                width = width - x - lx,
            };
            textbox.text_changed += Textctrl_text_changed;
            textbox.active = lang != Lang_Default || !allow_localization;
            add_control(textbox);
        }

        private void Keybox_text_changed(string newkey)
        {
            locstring.ChangeKey(newkey);
        }
        /// <summary>
        /// Reads the translation for the chosen language by switching the global LocString.lang,
        /// joining its lines with newlines and restoring the previous language. The key slot yields
        /// an empty string.
        /// </summary>
        public string get_text()
        {
            if (allow_localization)
            {
                if (lang == Lang_Default)
                {
                    return "";
                }
                var previous_lang = LocString.lang;
                LocString.lang = lang;
                //get locstrings from the text
                //string.join them by '\n'
                string ret = string.Join("\n", locstring.localization_array);
                LocString.lang = previous_lang;
                return ret;
            }
            return textbox.text;
        }

        public void change_lang(int new_lang)
        {
            lang = new_lang;
            textbox.text = get_text();
            textbox.active = lang != Lang_Default;
            keybox.active = lang == Lang_Default;
        }

        private void Textctrl_text_changed(string t)
        {
            if (allow_localization)
            {
                if (lang == Lang_Default)
                {
                    //the text.text is the english, it is better to not touch the actual contents
                    //rather than translate it while english is the default language?
                    return;
                }
                var prev_lang = LocString.lang;
                LocString.lang = lang;
                // Stores the edited lines under the chosen language, using the same temporary
                // switch of the global language as get_text.
                locstring.localization_array = t.Split('\n');
                LocString.lang = prev_lang;
                // If storing the text changed the LocString's key, the key box and the key are
                // brought back in line with it.
                if (keybox.text != locstring.key)
                {
                    keybox.text = locstring.key;
                    Keybox_text_changed(locstring.key);
                }
            }
        }

        public override void update()
        {
            base.update();
        }
    }
}
