/*
 * Shows a popup that lists progress parameters and animates each value from its previous amount to
 * its current one. The constructor reorders group-mode entries, fills the per-row animation arrays
 * and sizes the window. make_controls_list builds the title, the main panel, one row per parameter
 * through make_parameter_line, and either choice buttons or a Continue button. The first
 * confirmation in show_next starts the count-up, and update advances it frame by frame, redrawing
 * a row when it finishes. A later confirmation closes the window, while windows flagged individual
 * close on the first one.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Storage;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
    public class Window_ProgressParametric : Window_DB_Popup
    {
        /// <summary>
        /// Controls created for each parameter row, kept so make_parameter_line can dispose them
        /// and rebuild a row when its value finishes animating.
        /// </summary>
        private List<Control>[] all_line_controls;
        public Window_ProgressParametric() { }
        /// <summary>
        /// Base y handed to each row. make_parameter_line adds index times 30 to it, and each entry
        /// stores the y returned by the previous row, so group headers and event images push later
        /// rows down.
        /// </summary>
        int[] lines_y;
        /// <summary>
        /// Extra room above the first row and below the last, used only in the height calculation.
        /// </summary>
        int start_space_above = 32;
        int end_space_below = 24;
        /// <summary>
        /// Frames update waits after a line finishes before it animates the next one, when
        /// serial_increase is set.
        /// </summary>
        int sleep_btw_lines = 10;

        private Control_Button next;
        private Control_Label[] labels;
        private List<Game_ProgressParameter> parameters;

        public Window_ProgressParametric(int player_index, string name, List<Game_ProgressParameter> parameters, bool individual, string[] choices, Action<int> choice_proc, MessageCancelType choice_cancel_type) : base()
        {
            // Both arrays are sized before the reordering below. The count stays the same because
            // moved entries are reinserted.
            all_line_controls = new List<Control>[parameters.Count];
            lines_y = new int[parameters.Count];
            this.name = name;
            // Place certain ones in a panel below

            List<Game_ProgressParameter> progs_to_move = new List<Game_ProgressParameter>();
            // Index of the first group-mode entry, where the collected group entries are put back.
            int panel_ix = -1;
            // Pulls out the first run of group-mode entries. An entry whose item icon matches an
            // earlier collected one is inserted before that match, searching from the end, so
            // same-icon items end up adjacent; otherwise it goes at the end. RemoveAt with i--
            // keeps the loop on the next entry, and the first non-group entry after the run stops
            // the scan, so later group entries stay where they are.
            for (int i = 0; i < parameters.Count; i++)
            {
                var prog = parameters[i];
                if (prog.mode_view == ProgressParameterMode.group)
                {
                    if (panel_ix == -1) { panel_ix = i; }
                    bool add_at_end = true;
                    if (progs_to_move.Count > 0)
                    {
                        var icon_index = DataBase.all_items[prog.total].icon_index;
                        for (int j = progs_to_move.Count - 1; j >= 0; j--)
                        {
                            var prev_icon_index = DataBase.all_items[progs_to_move[j].total].icon_index;
                            if (icon_index == prev_icon_index)
                            {
                                progs_to_move.Insert(j, prog);
                                add_at_end = false;
                                break;
                            }
                        }
                    }

                    if (add_at_end)
                    {
                        progs_to_move.Add(prog);
                    }
                    parameters.RemoveAt(i);
                    i--;
                }
                else
                {
                    if (panel_ix != -1)
                    {
                        break;
                    }
                }
            }
            if (progs_to_move != null && progs_to_move.Count > 0)
            {
                // Reinserts the collected entries at the first group position. The caller's list
                // is changed in place.
                parameters.InsertRange(panel_ix, progs_to_move);
            }

            // Save a few things
            this.parameters = parameters;
            this.choices = choices;
            this.message_choice_proc = choice_proc;
            this.choice_cancel_type = choice_cancel_type;

            // Display parameters
            labels = new Control_Label[parameters.Count];
            hidden_values_daily = new float[parameters.Count];
            displayed_values_obtained = new float[parameters.Count];
            target_values_obtained = new int[parameters.Count];
            displayed_values_total = new int[parameters.Count];
            suppress_checkbox = new bool[parameters.Count];
            target_values_reached = new bool[parameters.Count];
            change_per_frame = new float[parameters.Count];
            // Each row animates from last_obtained toward obtained. hidden_values_daily holds the
            // amount still to add and drops by change_per_frame each frame.
            for (int i = 0; i < parameters.Count; i++)
            {
                var prog = parameters[i];
                hidden_values_daily[i] = prog.obtained - prog.last_obtained;
                displayed_values_obtained[i] = prog.last_obtained;
                target_values_obtained[i] = prog.obtained;
                displayed_values_total[i] = prog.total;
                suppress_checkbox[i] = prog.suppress_checkbox;
                target_values_reached[i] = false;

                // The step is delta/300, so larger gains finish in about 300 frames, with a floor
                // of 0.05. Example: delta 60 gives 0.2 per frame and 300 frames; delta 6 gives
                // 0.05 and 120 frames. A negative delta also gets 0.05, and update clamps its
                // remainder to 0 on the first step.
                var delta = (int)hidden_values_daily[i];
                target_values_obtained[i] = (int)displayed_values_obtained[i] + delta;
                float min_change_per_frame = 0.05f;
                change_per_frame[i] = Math.Max(min_change_per_frame, delta / 300.0f);
            }
            
            this.individual = individual;
            this.player_index = player_index;
            set_multiplayer_opacity();

            // Height calcs
            int height = 36 + start_space_above + parameters.Count * 30 + end_space_below + 8 + 30;
            {
                // Groups
                Dictionary<Term, int> nums_ents_by_term = new Dictionary<Term, int>();
                // Adds space for rows that take more than one line. Each currenteventimage adds
                // 30, and the first entry of each group term adds 30 for its header, then skips
                // the subtraction. Later entries of the same term subtract 30, because all their
                // icons share one row. Example: three entries of one term put 90 in the base sum,
                // then +30, -30 and -30, netting 60: one header row and one icon row.
                foreach (var prog in parameters)
                {
                    if (prog.mode_view == ProgressParameterMode.currenteventimage)
                    {
                        height += 30;
                    }
                    if (prog.mode_view == ProgressParameterMode.group)
                    {
                        if (nums_ents_by_term.Count == 0 || !nums_ents_by_term.ContainsKey(prog.parameter_term))
                        {
                            nums_ents_by_term.Add(prog.parameter_term, 1);
                            height += 30;
                            continue;
                        }
                        else
                        {
                            nums_ents_by_term[prog.parameter_term]++;
                        }
                    }

                    // Item line will have one loaded already; -30 to avoid posting new group
                    if (prog.mode_view == ProgressParameterMode.group && nums_ents_by_term[prog.parameter_term] > 1) {
                        height -= 30;
                    }
                }
            }
            // Touch layouts use big_buttons_height for the bottom buttons, so extra room is added.
            if (InputManager.touch_friendly_ui)
            {
                height += 24;
            }

            // Fixed width 500. Controls are built right after this, so the height must already be
            // final.
            initialize(0, 0, 500, height);
            make_controls_list(ext);
            openness = 0;

            // Added to total if there are new changes
            bool any_changes = false;
            // Counter rows are ignored here. If no other row changed, added_to_total starts true,
            // so the first show_next closes the window instead of starting a count-up.
            foreach (var param in parameters)
            {
                if (param.mode_view != ProgressParameterMode.counter && param.obtained - param.last_obtained != 0)
                {
                    any_changes = true;
                }
            }
            added_to_total = !any_changes;
        }

        /// <summary>
        /// Indices whose particle effect has already played, so a group redraw does not play it
        /// again.
        /// </summary>
        List<int> indexparam_con_animazione_riprodotta = new List<int>();

        public override Window_Base close()
        {
            return base.close();
        }

        /// <summary>
        /// Resumes the stored background sound, if there is one, before the base disposal.
        /// </summary>
        override public void dispose()
        {
            if(saved_bgs != null)
                saved_bgs.play();
            base.dispose();
        }

        internal override byte translucent_alpha { get { return 70; } }

        /// <summary>
        /// Group terms already drawn in the current pass; make_parameter_line skips later entries
        /// of a listed term. It is cleared after the initial build and after each finished-line
        /// redraw, so the group can be drawn again.
        /// </summary>
        List<Term> term_group_processed = new List<Term>();

        /// <summary>
        /// When true, only the first unfinished line animates each frame, and a pause of
        /// sleep_btw_lines follows each finished line. When false, all lines animate together.
        /// </summary>
        bool serial_increase = true;
        /// <summary>
        /// Runs once per frame. While numbers_updating is set, it advances the unfinished lines.
        /// any_updates is cleared whenever some line still had work, so numbers_updating turns off
        /// only on a frame where every line was already done.
        /// </summary>
        override public void update()
        {
            if (wait > 0)
            {
                wait--;
            }
            else if (numbers_updating)
            {
                bool any_updates = true;
                for (int i = 0; i < parameters.Count; i++)
                {
                    // Lines with nothing to add are marked done without animating.
                    if (hidden_values_daily[i] == 0)
                    {
                        target_values_reached[i] = true;
                    }
                    if (!target_values_reached[i])
                    {
                        // If not update delta
                        hidden_values_daily[i] = MathF.Max(0, hidden_values_daily[i] - change_per_frame[i]);
                        displayed_values_obtained[i] = MathF.Min(displayed_values_obtained[i] + change_per_frame[i], target_values_obtained[i]);
                        // The MathF.Max clamp above produces an exact 0, which makes this equality
                        // test reliable.
                        if (hidden_values_daily[i] == 0)
                        {
                            target_values_reached[i] = true;
                            // Rounding removes float drift from the repeated additions before the
                            // final redraw.
                            displayed_values_obtained[i] = (int)Math.Round(displayed_values_obtained[i]);

                            if (serial_increase)
                            {
                                wait = sleep_btw_lines;
                            }

                            // Suppressed lines keep the text set by update_numbers and get no
                            // sound or redraw.
                            if (!parameters[i].suppress_checkbox)
                            {
                                int i_ = i;
                                // All of a group's icons are drawn by its first entry, so the
                                // redraw targets the lowest index with the same term; j walks down
                                // to that index.
                                if (parameters[i].mode_view == ProgressParameterMode.group)
                                {
                                    int first_completed_line = i;
                                    for (int j = i; j >= -1; j--)
                                    {
                                        if (j < 0) { i_ = 0; break; }
                                        if (parameters[j].mode_view == ProgressParameterMode.group && parameters[j].parameter_term == parameters[i].parameter_term)
                                        {
                                            first_completed_line = j;
                                        }
                                    }
                                    i_ = first_completed_line;
                                }
                                Sound.play(SystemSound.Favorite);
                                make_parameter_line(i_);

                                // Clears the processed terms so the next group redraw is not
                                // skipped.
                                term_group_processed.Clear();
                            }
                        }
                        else
                        {
                            // Unfinished lines only refresh their number text, not the whole row.
                            update_numbers(i);
                        }
                        any_updates = false;
                        if (serial_increase)
                        {
                            // Stops after the first unfinished line, so lines animate one at a
                            // time.
                            break;
                        }
                    }
                }
                if (any_updates)
                {
                    numbers_updating = false;
                }
            }
            base.update();
        }

        Control_Panel panel_main;

        protected override void make_controls_list(object ext)
        {
            Control_Label title_label;
            {
                var label_text = CompiledRegexGame.convert_escape_characters_game(name, player_index);
                TextPos pos = measure_text_ex(label_text);
                // Title width is capped at the window width less 12 and centred horizontally.
                int width_label = Math.Min(width - 12, pos.max_x);
                int x_label = x + (width - width_label) / 2;
                title_label = new Control_Label(label_text, 0, 1, 1) { y = 8 - 2, height = line_height + lx, width = width_label, x = x_label, font_size = 24, allow_formatting = true };
                add_control(title_label, int.MinValue);
            }
             
            
            int h_min_button = InputManager.touch_friendly_ui ? big_buttons_height : line_height;
            // The panel fills the space between the title and the bottom button strip.
            panel_main = new Control_Panel(null, new Rect(10, title_label.height + 6, width - 35, frame.height - title_label.bottom - h_min_button - 8));
            Color col = get_ui_color(2);
            panel_main.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), col);
            add_control(panel_main, int.MinValue);

            // Each row receives the y returned by the previous one, and make_parameter_line adds
            // index times 30. Example: a progress row at index 0 (y 32), a group of two at indices
            // 1 and 2, then a progress row at index 3. Row 1 draws its header at 62 and returns
            // 62; row 2 draws nothing and returns 32; row 3 sits at 32 + 90 = 122, just below the
            // icons at 92.
            int line_y = 32;
            for (int i = 0; i < parameters.Count; i++)
            {
                lines_y[i] = line_y;
                line_y = make_parameter_line(i);
            }

            if (choices != null)
            {
                int button_maxx_width = 0;
                foreach(var ch in choices)
                {
                    var ch2 = CompiledRegexGame.convert_escape_characters_game(ch, player_index);
                    var text_width = measure_text_ex(ch2).max_x;
                    if (text_width > button_maxx_width)
                    {
                        button_maxx_width = text_width;
                    }
                }
                // Button width is the widest converted choice text, capped so that all buttons
                // plus lx gaps fit the panel. The leftover width is split into equal gaps before,
                // between and after the buttons. Example: panel width 465, two choices, width 150:
                // 165 is left over, the gaps are 55, and the buttons sit at panel x + 55 and +
                // 260.
                button_maxx_width = Math.Min((panel_main.width - lx * (choices.Length + 1)) / choices.Length, button_maxx_width);
                int distributable_total_space = panel_main.width - choices.Length * button_maxx_width;
                int space = distributable_total_space / (choices.Length + 1);
                for (int i = 0; i < choices.Length; i++)
                {
                    var x = panel_main.x + space + (space + button_maxx_width) * i;
                    // Copies the loop index so each button's callback passes its own choice
                    // number.
                    int j = i;
                    var btn = new Control_Button(choices[i], () => { return choice_proc(j); })
                    { width = button_maxx_width, height = h_min_button, x = x, y = panel_main.bottom + 4 };
                    
                    // next ends up referring to the last button, while the first button gets the
                    // initial selection.
                    next = btn;
                    add_control(btn, int.MinValue);
                    if (i == 0)
                    {
                        Control.ForceSelect(player_index, next, true);
                    }
                }
            }
            else
            {
                var pos = measure_text_ex(Vocab.get("Continue"));
                // The Continue button is the text width plus 200, capped and centred like the
                // title.
                int width_label = Math.Min(width - 12, pos.max_x + 200);
                int x_label = x + (width - width_label) / 2;
                var cont_btn = new Control_Button(Vocab.get("Continue"), show_next)
                { width = width_label, height = h_min_button, x = x_label, y = panel_main.bottom + 4 };
                next = cont_btn;
                add_control(cont_btn, int.MinValue);
                Control.ForceSelect(player_index, next, true);
            }

            // Clears the terms recorded while building rows, so a later redraw of a group row
            // draws it again.
            term_group_processed.Clear();
        }

        /// <summary>
        /// Builds or rebuilds the controls for row i inside panel_main and returns the y base for
        /// the next row. Rows are drawn at y2, which is lines_y[i] plus 30 per preceding index. The
        /// returned y is unchanged for text rows, rises by 30 for a group header or an event image,
        /// and drops by 30 for a later entry of an already drawn group, cancelling that entry's own
        /// 30.
        /// </summary>
        int make_parameter_line(int i)
        {
            int y = lines_y[i];
            int y_accumulated_delta_padding = i;
            int y2 = y + y_accumulated_delta_padding * 30;
            string middle_text = "";

            // Disposes the previous controls so a rebuild does not stack new labels on old ones.
            if (all_line_controls[i] != null)
            {
                foreach(var ctrl in all_line_controls[i])
                {
                    ctrl.dispose();
                }
                all_line_controls[i].Clear();
            }

            List<Control> this_line_controls = new List<Control>();
            all_line_controls[i] = this_line_controls;
            switch (parameters[i].mode_view)
            {
                case ProgressParameterMode.progress:
                    {
                        middle_text = string.Format("{0} / {1}", (int)displayed_values_obtained[i], displayed_values_total[i]);
                        break;
                    }
                case ProgressParameterMode.counter:
                    {
                        middle_text = string.Format("{0}", displayed_values_total[i]);
                        break;
                    }
                case ProgressParameterMode.group:
                    {
                        // Only the first entry of a term draws the group; later entries add no
                        // controls.
                        if (term_group_processed.Contains(parameters[i].parameter_term))
                        {
                            y = y - 30;
                            break;
                        }

                        // nelms counts every parameter with this term and sets how many icon slots
                        // are laid out.
                        int nelms = parameters.Count((p) => p.parameter_term == parameters[i].parameter_term);
                        string title = parameters[i].parameter_term.ToString();
                        int total_title = Math.Min(width - 12, measure_text_ex(CompiledRegexGame.convert_escape_characters_game(title, player_index)).max_x + 8);
                        int title_x = (width - total_title) / 2;
                        var label = new Control_Label(title, 0, 1, 1) { font_size = 20, y = y2, x = title_x, height = 24, width = total_title, padding = 0, allow_formatting = true };
                        panel_main.add_child(label);
                        this_line_controls.Add(label);

                        y += 30;
                        // Icons are 24 wide with 24-pixel gaps, so the default step is 48 and the
                        // row is centred. If the row would not fit contents_width, the step
                        // becomes contents_width / (nelms + 1), starting half a step in. Example:
                        // 10 icons with contents_width 460 need 504, so dist is 41 and x starts at
                        // 20.
                        int dist = 48;  // x spacing 24;  x length 24
                        int x = 0;
                        int total_width_y_mosaici = nelms * 24 + ((nelms - 1) * 24);
                        if ((nelms * 24) + (nelms + 1) * 24 > contents_width)
                        {
                            total_width_y_mosaici = contents_width;
                            dist = total_width_y_mosaici / (nelms + 1);
                            x = dist / 2;
                        }
                        x += (contents_width - total_width_y_mosaici) / 2;
                        bool icon_mosaico_da_attivare = false;
                        for (int j = 0; j < parameters.Count; j++)
                        {
                            var prog = parameters[j];
                            if (prog.mode_view == ProgressParameterMode.group && parameters[i].parameter_term == parameters[j].parameter_term)
                            {
                                int id = prog.total;
                                // An icon is lit once its shown count is above zero. The entry's
                                // total is used as the item id for the icon.
                                icon_mosaico_da_attivare = displayed_values_obtained[j] > 0;
                                var icon_img = new Control_IconValue(DataBase.all_items[id].icon_index, null, icon_mosaico_da_attivare, true) { y = y2 + 24 + 6, x = x, height = 24, width = 24 }; // 24 sets x spacing
                                x += dist;

                                panel_main.add_child(icon_img);
                                this_line_controls.Add(icon_img);

                                // Plays the particle burst at the icon's centre once per entry,
                                // and only for items that had nothing before this window and now
                                // show as obtained.
                                if (!indexparam_con_animazione_riprodotta.Contains(j) && prog.last_obtained == 0 && icon_mosaico_da_attivare)
                                {
                                    play_particle_effect(new Point(panel_main.x + icon_img.x + icon_img.width / 2 + padding, panel_main.y + icon_img.y + icon_img.height / 2 + padding), 300);
                                    indexparam_con_animazione_riprodotta.Add(j);
                                }
                            }
                        }
                        term_group_processed.Add(parameters[i].parameter_term);
                        break;
                    }
                case ProgressParameterMode.currenteventimage:
                    {
                        // Draws the sprite of the event tied to the current message, copied into a
                        // new character set to direction 4.
                        int evindex = GameLogic.messages[player_index].event_id;
                        Game_Event ev = GameLogic.map.events[evindex];
                        if (ev != null)
                        {
                            Game_Character chr = new Game_Character();
                            chr.character_name = ev.character_name;
                            chr.character_index = ev.character_index;
                            chr.direction = 4;

                            var control = new Control_Character(chr, false) { y = y2, x = 12, height = 54, width = panel_main.width_with_spacing - 12, disallow_interaction = true };

                            panel_main.add_child(control);
                            this_line_controls.Add(control);
                            y += 30;
                        }
                        break;
                    }
                case ProgressParameterMode._progressenabled:
                    {
                        middle_text = parameters[i].parameter_term2.ToStringEx();
                        break;
                    }
            }
            if (parameters[i].mode_view == ProgressParameterMode.progress || parameters[i].mode_view == ProgressParameterMode.counter || parameters[i].mode_view == ProgressParameterMode._progressenabled)
            {
                // The check mark and yellow colour apply to unsuppressed progress rows that
                // reached their total and to unsuppressed counter rows whose total is 0, since &&
                // binds tighter than ||.
                bool yellow_font_flag = !suppress_checkbox[i] && (displayed_values_obtained[i] >= displayed_values_total[i] && parameters[i].mode_view == ProgressParameterMode.progress || displayed_values_total[i] == 0 && parameters[i].mode_view == ProgressParameterMode.counter);

                string left_text = "";
                // ex. Items 19 / 60
                // ex. Counter 25
                if (parameters[i].parameter_item != null)
                {
                    left_text = parameters[i].parameter_item.ToStringEx(ListDisplayMode.IconColoredName);
                }
                else
                {
                    left_text = parameters[i].parameter_term.ToStringEx();
                }
                if (yellow_font_flag)
                {
                    left_text += " \\I[1093]"; // ✔ icon
                }

                // Widths are measured after escape conversion, padded by 8 and capped at the
                // window width less 12.
                int total_middle = Math.Min(width - 12, measure_text_ex(CompiledRegexGame.convert_escape_characters_game(middle_text, player_index)).max_x + 8);
                int total_left = Math.Min(width - 12, measure_text_ex(CompiledRegexGame.convert_escape_characters_game(left_text, player_index)).max_x + 8);
                Control_Label left = new Control_Label(left_text, 0, 1, 1) { font_size = 24, y = y2, x = 24, height = 24, width = total_left + 2, padding = 0, allow_formatting = true };
                // The value label is right-aligned 24 pixels from the panel's right edge.
                Control_Label middle = new Control_Label(middle_text, 0, 1, 1) { font_size = 24, y = y2, x = panel_main.width - total_middle - 24, height = 24, width = total_middle, padding = 2, allow_formatting = true };
                
                string right_dots = ".";
                int total_right = 0;
                total_right = middle.x - left.right;
                // Adds dots until the string is within 10 pixels of filling the gap between the
                // name and value labels, forming a leader.
                for (; measure_text_ex(right_dots).max_x + 10 < total_right; right_dots += ".") { }
                Control_Label right = new Control_Label(right_dots, 0, 1, 1) { font_size = 24, y = y2, x = left.right, height = 24, width = middle.x - left.right, padding = 0 };
                
                if (yellow_font_flag)
                {
                    left.font_color = new Color(255f, 255f, 0f, 255f);
                    middle.font_color = new Color(255f, 255f, 0f, 255f);
                    right.font_color = new Color(255f, 255f, 0f, 255f);
                }

                // Stored so update_numbers can change the value text without rebuilding the row.
                labels[i] = middle;

                panel_main.add_child(left);
                panel_main.add_child(middle);
                panel_main.add_child(right);

                this_line_controls.Add(left);
                this_line_controls.Add(right);
                this_line_controls.Add(middle);
            }

            return y;
        }

        /// <summary>
        /// Refreshes only the value label during animation. Group, event image and _progressenabled
        /// rows are left alone, so labels[i] is only read for rows that set it.
        /// </summary>
        private void update_numbers(int i)
        {
            if (parameters[i].mode_view == ProgressParameterMode.progress)
            {
                labels[i].text = string.Format("{0} / {1}", (int)displayed_values_obtained[i], displayed_values_total[i]);
                return;
            }
            if (parameters[i].mode_view == ProgressParameterMode.counter)
            {
                labels[i].text = string.Format("{0}", displayed_values_total[i]);
            }
        }

        /// <summary>
        /// Per-row animation state, indexed like parameters: the amount still to add, the shown
        /// value as a float for sub-unit steps, the final value, the total, and whether the check
        /// mark is suppressed.
        /// </summary>
        float[] hidden_values_daily;
        float[] displayed_values_obtained;
        int[] target_values_obtained;
        int[] displayed_values_total;
        bool[] suppress_checkbox;

        bool[] target_values_reached;
        float[] change_per_frame;

        string[] choices;
        /// <summary>
        /// False while a confirmation should still start the count-up; set once it has started.
        /// </summary>
        bool added_to_total;
        public bool individual;
        bool numbers_updating;

        private string name;

        /// <summary>
        /// Lets the base handle cancel first. With choices and a positive cancel type, cancel picks
        /// choice cancel_type minus 1, so the type is one-based. It then proceeds like a
        /// confirmation.
        /// </summary>
        protected override bool on_cancel_pressed_when_active()
        {
            if (base.on_cancel_pressed_when_active())
            {
                return true;
            }
            if (choices != null && GameLogic.messages[player_index].choice_cancel_type > 0)
            {
                choice_proc((int)GameLogic.messages[player_index].choice_cancel_type - 1);
            }
            return show_next();
        }

        private MessageCancelType choice_cancel_type;

        /// <summary>
        /// Individual windows close at once. Otherwise the first call refreshes and starts the
        /// count-up, calls during the animation do nothing, and a call after it ends plays the OK
        /// sound and closes. The input is always reported as handled.
        /// </summary>
        public bool show_next()
        {
            if (individual)
            {
                dispose();
                return true;
            }
            if (!added_to_total)
            {
                refresh();
                added_to_total = true;
                numbers_updating = true;
            }
            else
            {
                if (!numbers_updating)
                {
                    Sound.play_ok();
                    dispose();
                }
            }
            return true;
        }

        bool bgs_paused;
        PELRILOR.Rpg.BGS saved_bgs;
        public bool termination_requested;

        private Action<int> message_choice_proc;

        /// <summary>
        /// Passes the zero-based choice to the message callback, then closes the window.
        /// </summary>
        private bool choice_proc(int k)
        {
            message_choice_proc.Invoke(k);
            dispose();
            return true;
        }

        /// <summary>
        /// Frames left to pause before update animates again.
        /// </summary>
        int wait;
    }
}
