/*
 * Options screen with three tabbed pages (general, gameplay, graphics) whose controls read and
 * write GameLogic.options, plus a few game switches and variables, as soon as the player changes
 * them. make_controls_list builds the title, the back and restore buttons and the tab row, then
 * calls one page builder picked by the static current_page_index. R and L, or the tab buttons,
 * change that index and invalidate the window. The music and background sliders briefly borrow the
 * effects volume so the cursor sound previews the new level, and update() and close() put the old
 * level back. Closing goes through save_close, which applies the options; close() restores the
 * sound state captured by the constructor.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Input;
using Microsoft.Xna.Framework;

using System.Linq;
using System.Collections.Generic;
using System;

namespace PELRILOR.Windows
{
	/// <summary>
	/// One instance per opening. Control fields are filled only by the page builder that ran and
	/// are never reset, so most code checks them for null before use.
	/// </summary>
	public class Window_DB_Options : Window_DB_Base
	{
		private Control_Button back_button;
		private Control_SoundSlider bgm_slider;
		private Control_SoundSlider effects_slider;
		private Control_SoundSlider bgs_slider;
		/// <summary>
		/// Updates left during which gamepad input is cleared after the input scale changes. The
		/// input scale slider sets it to 60 and update() counts it down.
		/// </summary>
		private int inputcounter;
		private BGM test_bgm;
		/// <summary>
		/// Read by close() and dispose() to choose between pausing and stopping the music.
		/// </summary>
		private bool resumed;
		private Window_ControlsConfiguration controls_window;
		private Window_Base controls_header_window;
		private Window_Help controls_help_window;
		private Control_Button map_controls_btn;
		private Control_Button overscan_button;
		private Control_Button cheatcodes_btn;
		private Control_CheckBoxLabel mute_cb;
		private Control_CheckBoxLabel farview_cb;
		private Control_CheckBoxLabel easy_cb;
		private Control_CheckBoxLabel shaders_cb;
		private Control_CheckBoxLabel pixelperfect_cb;
		private Control_Button_PopupList language_popbutton;
		private Control_Button_PopupList touchinputmode_popbutton;
		private Control_CheckBoxLabel dialogue_cb;
		private Control_CheckBoxLabel disable_gp1_pl1_cb;
		private Control_Button_PopupList displaymode_popbutton;
		private Control_Button_PopupList musicmode_popbutton;
		private Control_Button restore_button;
		/// <summary>
		/// True when opened from the map. It adds the cheat codes button, the DLC strip and the
		/// seasonal checkboxes, and drops the offsets controls, the multiplayer debug checkbox and
		/// purchase restore.
		/// </summary>
		private bool from_map;
		/// <summary>
		/// Callback given this window when the report problem button is pressed.
		/// </summary>
		private Action<Window_Base> report_error;
		private Control_Button report_problem_btn;
		private Control_CheckBoxLabel skipTutorials_cb;
		private bool saved_mute;
		private Control_SoundSlider inputscale_slider;
		private Window_Pop_RemoveConfirm restoreConfirm;
		private BGS test_bgs;
		private Control_Button_PopupList touchrunpause_popbutton;
		/// <summary>
		/// Updates left before a borrowed effects volume is put back; see set_music_volume.
		/// </summary>
		private int stored_volume_counter;
		private Control_CheckBoxLabel vibrationoff_cb;
		private Control_CheckBoxLabel default_running;
		/// <summary>
		/// Row height for every page: 36 on touch-friendly UIs, otherwise the window line height.
		/// </summary>
		protected int button_height;
		/// <summary>
		/// Set by the owner and called with this window by the cheat codes button; cleared in
		/// dispose().
		/// </summary>
		public Action<Window_DB_Options> open_cheatcodes;
        /// <summary>
        /// Parallel to dlc_to_show: button i shows DLC dlc_to_show[i].
        /// </summary>
        Control_Button[] dlc_buttons;
        private List<DLC> dlc_to_show;
        private Control_Button cloud_saves_mngmt_btn;
        private Window_CloudSaves cloud_saves_window;
        private Control_CheckBoxLabel log_to_screen;
        private Control_Button restore_purchases_btn;
        /// <summary>
        /// Set while a purchase restore waits for the DLC list; update_purchase_restore does
        /// nothing unless it is true.
        /// </summary>
        private bool waiting_dlc_list;
        private Control_Button offset_button;
        private Control_CheckBoxLabel activate_multi_in_android_cb;
        private Control recolor_day;
        private Control recolor_night;
        private Control back_texture;
        private Control_CheckBoxLabel deactivate_flash_cb;
        private Control_Label label_option_title;
        /// <summary>
        /// Tab buttons 0 to 2. Their bottom edge is where each page builder starts its layout.
        /// </summary>
        private Control_Button[] pageButtons;
        private Control_CheckBoxLabel seasonal_cb;
        private Control_Button discord_btn;
        private Window_Pop_TextImage discord_qr_code_window;
        /// <summary>
        /// Effects volume saved while a music or background slider borrows it. -1 means nothing is
        /// saved and nothing needs restoring.
        /// </summary>
        private float stored_volume = -1;
        /// <summary>
        /// locked_icon_index is the icon shown on unusable DLC buttons; dlc_buttons_height sizes
        /// each slot in the DLC strip.
        /// </summary>
        private int locked_icon_index = 1706; private int dlc_buttons_height = 24;
        /// <summary>
        /// Only these codes get DLC buttons, in this order. dlc_to_show keeps the same order, minus
        /// any entry whose data is not visible.
        /// </summary>
        DLC[] all_dlc_to_show = new DLC[]
        {
            DLC.DLC1_Survival,
            DLC.fDLC1_Unbreakable,
            DLC.fDLC2_IronMode,
        };

		/// <summary>
		/// Saves the sound state first so close() can restore it, then builds the window and hooks
		/// the activation events. The activated handler is also called once directly, so the R and
		/// L page handlers exist before any activation event fires.
		/// </summary>
		public Window_DB_Options(int player_index, bool from_map, Action<Window_Base> report_error, int h)
			: base(0, 0, 510, h) {
			this.report_error = report_error;
            Sound.store_sound_state();
			base.controls_cursor_size_boost = 4;
			this.player_index = player_index;
			this.from_map = from_map;
			this.setup(null);

            // Detaching on deactivate and reattaching on activate keeps page switching away from
            // this window while it is inactive.
            this.deactivated += Window_DB_Options_SubCategory_deactivated;
            this.activated += Window_DB_Options_SubCategory_activated;
            Window_DB_Options_SubCategory_activated();
        }

        /// <summary>
        /// The disposed check keeps handlers from being registered on a window that has already
        /// been torn down.
        /// </summary>
        private void Window_DB_Options_SubCategory_activated() {
            if (disposed) return;

            // R maps to page_right and L to page_left. Both are owned by this window, so
            // DetachAllHandlersFrom removes them together.
            InputManager.AddHandler(new TriggerOperation(0,
                this.page_right,
                 new object[] { Command.R }), this);
            InputManager.AddHandler(new TriggerOperation(0,
                this.page_left,
                 new object[] { Command.L }), this);

        }

        /// <summary>
        /// Removes every handler this window added for its player, including the R and L ones.
        /// </summary>
        private void Window_DB_Options_SubCategory_deactivated() {
            InputManager.DetachAllHandlersFrom(this, player_index, true);
        }

        /// <summary>
        /// Cycles 0, 1, 2 and back to 0; for example, pressing R on page 2 gives page 0. Always
        /// returns true.
        /// </summary>
        public bool page_right() {
            if (current_page_index >= 2)
                current_page_index = 0;
            else
                current_page_index++;
            this.select_page(current_page_index);
            return true;
        }

        /// <summary>
        /// Mirror of page_right: on page 0, L wraps to page 2.
        /// </summary>
        public bool page_left() {
            if (current_page_index <= 0)
                current_page_index = 2;
            else
                current_page_index--;
            this.select_page(current_page_index);
            return true;
        }

        /// <summary>
        /// Builds the controls shared by all pages, then the page for current_page_index. The tab
        /// width splits the frame into three; for example, a 500-wide frame with lx 6 gives (491)/3
        /// - 6 = 157 per tab.
        /// </summary>
        protected override void make_controls_list(object ext) {
			int button_width = (frame.width - 9) / 3 - lx;

            label_option_title = new Control_Label(Vocab.options, 1) { y = 0 };
            label_option_title.width = this.width;
            this.add_control(label_option_title);

            int space_between_buttons = 5;
            // Width for controls placed two to a row. With frame width 500 and lx 6 this is 247 -
            // 5 = 242.
            int half_width_minus_space = (frame.width-lx)/2-space_between_buttons;

            if (Input.InputManager.touch_friendly_ui) this.button_height = 36;
            else button_height = line_height;

            // Back and restore share a 48-pixel band at the bottom of the frame. Each page builder
            // measures its free space down to back_button.y, so this button must exist before any
            // page is built.
            this.add_control(this.back_button = new Control_Button(DataBase.system.terms.commands["options_back"].name, save_close) {
                x = lx, y = this.frame.bottom - 48 + lx, height = 48 - 3 * lx, width = half_width_minus_space - lx
            });

            this.add_control(this.restore_button = new Control_Button(DataBase.system.terms.commands["options_restore"].name, options_restore) {
                x = half_width_minus_space + lx, y = this.frame.bottom - 48 + lx, height = 48 - 3 * lx, width = half_width_minus_space
            });

            // The three tabs sit in one row under the title, and each calls select_page with its
            // own index.
            pageButtons = new Control_Button[3];

            this.add_control(pageButtons[0] = new Control_Button(DataBase.system.terms.commands["options_tab_general"].name, (p) => select_page(0))
            {
                x = lx, y = label_option_title.bottom, height = this.button_height, width = button_width
            });
            this.add_control(pageButtons[1] = new Control_Button(DataBase.system.terms.commands["options_tab_gameplay"].name, (p) => select_page(1))
            {
                x = lx + button_width + space_between_buttons, y = label_option_title.bottom, height = this.button_height, width = button_width,
                raycast_center_relative = new Vector2(0.25f,0.5f),
            });
            this.add_control(pageButtons[2] = new Control_Button(DataBase.system.terms.commands["options_tab_graphics"].name, (p) => select_page(2))
            {
                x = lx + (button_width + space_between_buttons) * 2, y = label_option_title.bottom, height = this.button_height, width = button_width
            });

            // The tab of the page being shown gets a half-transparent UI color (alpha 128 of 255)
            // as its background.
            PELRILOR.Base.Color pageColor = this.get_ui_color(18);
            pageColor.alpha = 128;

            // Any index other than 1 or 2 falls through to the general page.
            switch (current_page_index)
            {
                case 1: Create_GameplayPage(); pageButtons[1].back_color = pageColor; break;
                case 2: Create_GraphicsPage(); pageButtons[2].back_color = pageColor; break;
                case 0:
                default: Create_GeneralPage(); pageButtons[0].back_color = pageColor; break;
            }

            // Hints are added after the page controls exist. add_hints checks most fields for null
            // because only the current page filled them.
            add_hints(196);
            // Puts the cursor on the active tab.
            if (current_page_index >= 0) Control.ForceSelect(player_index, pageButtons[current_page_index], true);
			else Control.ForceSelect(player_index, back_button, true);
        }

        /// <summary>
        /// Lays out the general page as stacked blocks: language and input rows, then a two-column
        /// block of labels beside volume controls, then centered buttons. Each builder swaps
        /// default_line_height to button_height while it creates controls and restores it at the
        /// end, so the controls made here take the page row height.
        /// </summary>
        private void Create_GeneralPage() {
            int defaultLh = GraphicSettings.default_line_height;
            GraphicSettings.default_line_height = this.button_height;

            int space_between_buttons = 5;
            int half_width_minus_space = (frame.width - lx) / 2 - space_between_buttons;
            // lang_part is the top block, laid out in two columns. slider_part is the left column
            // (labels and the mute checkbox) and m_part the right column of controls, matched row
            // by row. misc_part gets no controls on this page. misc_part_2 holds the bottom
            // buttons.
            List<Control> lang_part = new List<Control>();
            List<Control> m_part = new List<Control>();
            List<Control> slider_part = new List<Control>();
            List<Control> misc_part = new List<Control>();
            List<Control> misc_part_2 = new List<Control>();

            Control_Label language_label = new Control_Label((string)DataBase.system.terms.commands["options_language"].name, alignment: 0);
            this.add_control(language_label); lang_part.Add(language_label);

            if (Game_Options.touchinputmode_can_change) {
                Control_Label touchmode_label = new Control_Label((string)DataBase.system.terms.commands["options_touchinputmode"].name, alignment: 0);
                this.add_control(touchmode_label); lang_part.Add(touchmode_label);
            }

            Control_Label inputscaling_control;

            if (Game_Options.can_change_input_scale) {
                this.add_control(inputscaling_control = new Control_Label((string)DataBase.system.terms.commands["options_input_scale"].name, alignment: 0)); lang_part.Add(inputscaling_control);
            }

            Control_Label musicmode_control;
            if (Game_Options.music_can_change) {
                this.add_control(musicmode_control = new Control_Label((string)DataBase.system.terms.commands["options_musicmode"].name, alignment: 0)); slider_part.Add(musicmode_control);
            }

            Control_Label bgm_control = new Control_Label((string)DataBase.system.terms.commands["options_music"].name, alignment: 0);
            this.add_control(bgm_control); slider_part.Add(bgm_control);

            Control_Label effects_control = new Control_Label((string)DataBase.system.terms.commands["options_effects"].name, alignment: 0);
            this.add_control(effects_control); slider_part.Add(effects_control);

            Control_Label bgs_control = new Control_Label((string)DataBase.system.terms.commands["options_bgsvol"].name, alignment: 0);
            this.add_control(bgs_control); slider_part.Add(bgs_control);

            {
                // Toggling mute applies it at once through SetTempMute, so the change is heard
                // before the options are saved.
                this.add_control(this.mute_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_mute"].name,
                    () => { return GameLogic.options.mute; },
                    b => { GameLogic.options.mute = b; this.SetTempMute(); Sound.play_cursor(player_index); }) {
                    width = half_width_minus_space,
                    height = button_height,
                    fixed_height = true
                });
                slider_part.Add(mute_cb);
            }

            // Language names come from the terms list, and entry 0 is then relabelled with the
            // autodetect term. Popup positions map straight onto _favored_language.
            string[] languages_to_show = DataBase.system.terms.languages.Select(x => x.ToStringEx(false)).ToArray();

            languages_to_show[0] = (string)DataBase.system.terms.commands["options_language_autodetect"].name;

            this.add_control(this.language_popbutton = new Control_Button_PopupList("", languages_to_show, () => GameLogic.options._favored_language, change_language, true) { show_search = false });
            lang_part.Add(language_popbutton);

            if (Game_Options.touchinputmode_can_change) {
                // The order of these four terms must match getInputIndex and change_inputmode,
                // which map positions 0 to 3 onto movement modes.
                this.add_control(this.touchinputmode_popbutton = new Control_Button_PopupList("", new string[] {
                    "options_touchinputmode_default",
                    "options_touchinputmode_analog",
                    "options_touchinputmode_digital",
                    "options_touchinputmode_fullscreenanalog",
                }.Select(x => { return DataBase.system.terms.commands[x].ToStringEx(false); }), getInputIndex, change_inputmode, true) { show_search = false });
                lang_part.Add(touchinputmode_popbutton);
            }

            // Input scale ranges from 0.5 up to the current zoom plus 0.25; for example, at zoom 2
            // the range is 0.5 to 2.25.
            float max = GameLogic.options.zoom_f;
            if (Game_Options.can_change_input_scale) {
                this.add_control(this.inputscale_slider = new Control_SoundSlider(null,
                    new float[]{ 0.5f,  max + 0.25f }, false, new Rectangle(0, 0, half_width_minus_space, button_height),
                        () => GameLogic.options.input_scale,
                        f => {
                            // After a change, the scene lock on the virtual pad is lifted, pad
                            // destinations are rebuilt and the pad is forced on. inputcounter then
                            // gives 60 updates before update() puts the lock back and stops
                            // forcing the pad.
                            GameLogic.options.input_scale = f;
                            InputManager.remove_virtualgamepad_lock("SCENE_LOCK");
                            inputcounter = 60;
                            InputManager.make_dpad_dests();
                            Input.VirtualGamepad_Hybrid.pad_active_forced = true;
                        }) {
                    height = button_height
                });
                this.inputscale_slider.y += 2;
                lang_part.Add(inputscale_slider);
            }

            // Two sound modes, whose positions 0 and 1 match get_music_setting and
            // apply_music_setting.
            if (Game_Options.music_can_change) {
                this.add_control(this.musicmode_popbutton = new Control_Button_PopupList("", new string[]{
                        (DataBase.system.terms.commands["music_default"].ToStringEx(false)),
                        (DataBase.system.terms.commands["music_wood"].ToStringEx(false)),
                    }, get_music_setting, (i) => apply_music_setting(i), true) { show_search = false });

                m_part.Add(musicmode_popbutton);
            }

            // The starting rectangle height comes from the static option_count, but it is replaced
            // by button_height right after.
            add_control(this.bgm_slider = new Control_SoundSlider("", new float[] { 0.0f, 1.0f }, false,
                    new Rectangle(0, 0, this.width, this.height / option_count),
                    () => GameLogic.options.music_volume,
                    this.set_music_volume)
            );

            this.bgm_slider.height = button_height;
            m_part.Add(bgm_slider);

            add_control(this.effects_slider = new Control_SoundSlider("", new float[] { 0.0f, 1.0f }, false,
                    new Rectangle(0, 0, this.width, this.height / option_count),
                    () => GameLogic.options.effects_volume,
                    this.set_effect_volume)
            );

            this.effects_slider.height = button_height;
            m_part.Add(effects_slider);

            this.add_control(this.bgs_slider = new Control_SoundSlider("", new float[] { 0.0f, 1.0f }, false,
                    new Rectangle(0, 0, this.width, this.height / option_count),
                    () => GameLogic.options.background_volume,
                    this.set_background_voume)
            );

            this.bgs_slider.height = button_height;
            m_part.Add(bgs_slider);

            // Without vibration support, a spacer takes the slot so the right column keeps its row
            // count.
            if (Game_Options.support_vibration) {
                this.add_control(this.vibrationoff_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_vibrationOff"].name,
                    () => { return GameLogic.options.vibrationDisabled; },
                    b => { GameLogic.options.vibrationDisabled = b; Sound.play_cursor(player_index); }) {
                    width = half_width_minus_space,
                    height = button_height,
                    fixed_height = true
                });
                m_part.Add(vibrationoff_cb);
            }
            else m_part.Add(new Control_Spacing());

            // Fixed width is the measured label plus lx on each side, so the later centering uses
            // the real text width.
            int problem_btn_w = measure_text_ex((string)DataBase.system.terms.commands["options_report_problem"].name, -1).max_x + lx * 2;
            this.add_control(this.report_problem_btn = new Control_Button((string)DataBase.system.terms.commands["options_report_problem"].name, internal_report_error) {
                width = problem_btn_w, fixed_width = true
            });
            misc_part_2.Add(report_problem_btn);

            int discord_btn_w;

            if (ApplicationSettings.TVMode) {
                discord_btn_w = measure_text_ex((string)DataBase.system.terms.commands["options_discord"].name, -1).max_x + lx * 2;
                this.add_control(this.discord_btn = new Control_Button((string)DataBase.system.terms.commands["options_discord"].name, discord) {
                    width = discord_btn_w, fixed_width = true
                });
                misc_part_2.Add(discord_btn);
            }
            while (m_part.Count < slider_part.Count) m_part.Add(new Control_Spacing());
            while (slider_part.Count < m_part.Count) slider_part.Add(new Control_Spacing());

            // Rows in the top block at two controls per row, rounded up: 6 controls give 3 rows,
            // and so do 5.
            int max_rows = (lang_part.Count + 1) / 2;

            // oph is a row height and ossp the gap, so each row takes oph + ossp + 2. With
            // button_height 36 and lx 6 that is 44 + 10 + 2 = 56 pixels.
            int oph = button_height + 8, ossp = lx + 4;
            int parth = max_rows * (oph + ossp + 2);

            var m_part_h = (oph + ossp + 2) * Math.Max(slider_part.Count, m_part.Count);
            var misc_part_h = (oph + ossp + 2) * (int)Math.Ceiling(misc_part.Count / 2f);

            // Up to two bottom buttons get a row each; three or more are paired, so 3 buttons make
            // 2 rows.
            var misc_one_rows = misc_part_2.Count;
            if (misc_one_rows > 2) {
                misc_one_rows = (misc_part_2.Count + 1) / 2;
            }

            int misc_part_2_h = (oph + lx + 2) * misc_one_rows;

            // Free space between the tabs and the back button once every block is placed. A
            // negative value means the page does not fit.
            int center_point = this.back_button.y - this.pageButtons[0].bottom - parth - m_part_h - misc_part_h - misc_part_2_h;

            // can't fit everything
            while (center_point < 0) {
                // Each pass trims one pixel of gap and two of row height, three pixels per row in
                // all. All block heights are recomputed until the free space is no longer
                // negative.
                ossp--;
                oph -= 2;
                parth = (oph + ossp + 2) * max_rows;
                m_part_h = (oph + ossp + 2) * Math.Max(slider_part.Count, m_part.Count);
                misc_part_h = (oph + ossp + 2) * (int)Math.Ceiling(misc_part.Count / 2f);
                misc_part_2_h = (oph + lx + 2) * misc_one_rows;
                center_point = this.back_button.y - this.pageButtons[0].bottom - parth - m_part_h - misc_part_h - misc_part_2_h;
            }

            // x_02 splits the frame into the two column halves.
            int x_02 = (frame.width - lx) / 2;
            // Half the free space plus the tabs' bottom is where a vertically centered layout
            // would start. The top block starts one row below the tabs unless that is past the
            // centered start; for example, with tabs ending at 60, oph 44 and 100 free pixels, the
            // centered start is 110 and the block starts at min(104, 110) = 104.
            int center_point_2 = (back_button.y - this.pageButtons[0].bottom - parth - m_part_h - misc_part_h - misc_part_2_h) / 2 + this.pageButtons[0].bottom;
            int parth_start = Mathf.Clamp(this.pageButtons[0].bottom + oph, 0, center_point_2);

            Rect header_rect = new Rect(
                0, parth_start, this.frame.width - lx, parth);
            // Lays out the top block in two columns, then widens the cursor highlight of its
            // interactive controls across the frame.
            this.frame.distribute_vertically(2, true, lang_part, header_rect);
            if (language_popbutton != null) this.cursor_destination_rect_full_width(language_popbutton.button, 0, 0);
            if (displaymode_popbutton != null) this.cursor_destination_rect_full_width(displaymode_popbutton.button, 0, 0);
            if (inputscale_slider != null) this.cursor_destination_rect_full_width(inputscale_slider);
            if (overscan_button != null) this.cursor_destination_rect_full_width(overscan_button, 0, 0);
            if (offset_button != null) this.cursor_destination_rect_full_width(offset_button, 0, 0);

            // Both columns start where the top block ends.
            int limit = header_rect.bottom;

            // The label column spans 0 to x_02 + 3 and the control column starts at x_02 - 3, so
            // the two overlap by 6 pixels in the middle.
            Rect match_part = new Rect(0, limit, x_02 + 3, m_part_h);
            Rect volume_part = new Rect(x_02 - 3, limit, x_02 + 3, m_part_h);

            this.frame.distribute_vertically(1, true, slider_part, match_part);
            this.frame.distribute_vertically(1, true, m_part, volume_part);



            // No controls go into misc_part on this page, so its height is zero and the button
            // block sits directly under the columns.
            Rect check_rect = new Rect(0, match_part.bottom, frame.width - lx, misc_part_h);
            this.frame.distribute_vertically(2, true, misc_part, check_rect);

            Rect second_rect = new Rect(0, check_rect.bottom, frame.width - lx, misc_part_2_h);

            // More than two bottom buttons go two per row; otherwise each gets its own row.
            if (misc_part_2.Count > 2) {
                this.frame.distribute_vertically(2, false, misc_part_2, second_rect);
            }
            else {
                this.frame.distribute_vertically(1, false, misc_part_2, second_rect);
            }

            // Each selectable control in the right column refreshes its state, then gets a cursor
            // rect spanning the frame minus 24 pixels on each side.
            foreach (var c in m_part) {
                var cselectable = c as Control_Selectable;
                if (cselectable != null) {
                    cselectable.update();
                    this.cursor_destination_rect_full_width(cselectable, 24, 24);
                }
            }
            // With two or fewer bottom buttons, each is centered horizontally and its cursor rect
            // runs from x 0 to 48 pixels short of the frame's right edge.
            if (report_problem_btn != null && misc_part_2.Count < 3) {
                int x_pos = (this.width - report_problem_btn.width) / 2;
                report_problem_btn.x = x_pos;
                this.cursor_destination_rect_full_width(report_problem_btn, 0, 48);
            }
            if (discord_btn != null && misc_part_2.Count < 3) {
                int x_pos = (this.width - discord_btn.width) / 2;
                discord_btn.x = x_pos;
                this.cursor_destination_rect_full_width(discord_btn, 0, 48);
            }

            // The popup's cursor rect starts at its place in the frame and is 24 pixels narrower.
            if (musicmode_popbutton != null) {
                musicmode_popbutton.button.cursor_destination_rect = frame.get_child_rect(new Rect(frame.rectangle), musicmode_popbutton);
                musicmode_popbutton.button.cursor_destination_rect.width -= 24;
            }

            // With no vibration checkbox in the other column, the mute checkbox's cursor rect
            // widens to the frame width minus 48.
            this.mute_cb.cursor_destination_rect = frame.get_child_rect(new Rect(this.frame.rectangle), this.mute_cb);
            if (this.vibrationoff_cb == null) this.mute_cb.cursor_destination_rect.width = this.frame.width - 48;


            if (this.vibrationoff_cb != null) {
                this.vibrationoff_cb.cursor_destination_rect = frame.get_child_rect(new Rect(this.frame.rectangle), this.vibrationoff_cb);
                this.vibrationoff_cb.cursor_destination_rect.width -= 24;
            }
            // Restores the shared row height saved at the start.
            GraphicSettings.default_line_height = defaultLh;

        }

        /// <summary>
        /// Shows a popup with a picture and localized text. The text lines are joined with a
        /// paragraph mark and newline, then string.Format fills in one argument. The popup is
        /// raised above this window and selected, while this window is deactivated and unselected
        /// until cancel_discord_window reverses both.
        /// </summary>
        private void discord() {
            discord_qr_code_window = new Window_Pop_TextImage(GraphicCache.picture("discord_android_tv"), string.Format(String.Join("¶\n", DataBase.system.terms.vocab["options_text_discord"].name.localization_array), "https://chat.example/invite"), 512);
            discord_qr_code_window.viewport = this.viewport;
            discord_qr_code_window.cancel_clicked += this.cancel_discord_window;
            discord_qr_code_window.z = 105;
            discord_qr_code_window.selected = true;
            discord_qr_code_window.tab_pressed(false);
            discord_qr_code_window.center();
            this.show_popups(discord_qr_code_window);
            this.deactivate();
            this.selected = false;
        }

        /// <summary>
        /// The popup is dismissed, closed and disposed before the field is cleared, because
        /// update() keeps ticking the popup for as long as the field is non-null.
        /// </summary>
        private void cancel_discord_window() {
            this.dismiss_popups_rpg(this.discord_qr_code_window);
            this.discord_qr_code_window.close();
            this.discord_qr_code_window.dispose();
            this.discord_qr_code_window = null;
            this.activate(true);
            this.selected = true;
        }

        /// <summary>
        /// Lays out two blocks: the offsets label and button (only when not opened from the map),
        /// then the display checkboxes and UI color lists, each in two columns.
        /// </summary>
        private void Create_GraphicsPage() {
            int defaultLh = GraphicSettings.default_line_height;
            GraphicSettings.default_line_height = this.button_height;

            // This local copy shadows the field for the rest of the method.
            int button_height = this.button_height;

            int space_between_buttons = 5;
            int half_width_minus_space = (frame.width - lx) / 2 - space_between_buttons;
            List<Control> lang_part = new List<Control>();
            List<Control> slider_part = new List<Control>();
            // Offsets open a separate scene and are offered only when the window was not opened
            // from the map; from the map slider_part stays empty and its block height is zero.
            if (!from_map) {
                Control_Label offset_title = new Control_Label((string)DataBase.system.terms.commands["options_offsets"].name, alignment: 0);
                this.add_control(offset_title); slider_part.Add(offset_title);
            }

            if (!from_map) {
                this.add_control(this.offset_button = new Control_Button((string)DataBase.system.terms.commands["options_offsets"].name, open_offsets));
                slider_part.Add(offset_button);
            }

            this.add_control(pixelperfect_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_pixelperfect"].name,
                () => { return GameLogic.options.pixel_perfect; },
                b => { GameLogic.options.pixel_perfect = b; this.frame.Invalidate(false); Sound.play_cursor(player_index); }));
            lang_part.Add(pixelperfect_cb);

            this.add_control(this.deactivate_flash_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_deactivate_flash"].name,
                () => { return GameLogic.options.reduce_flashes; },
                b => { GameLogic.options.reduce_flashes = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(deactivate_flash_cb);

            this.add_control(this.shaders_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_watershaders"].name,
                () => { return GameLogic.options.water_shaders; },
                b => { GameLogic.options.water_shaders = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(shaders_cb);

            //ui_skin settings
            //add control for day_recolor
            this.add_control(this.recolor_day = new Control_Button_PopupList((string)null,
                Enumerable.Range(0, 39).Select(i => { return (object)string.Format(" \\IC[1203,{0}] {1} {2}", i <= 0 ? 37 : i, DataBase.system.terms.commands["options_ui_recolor_day"].name, i); }).ToArray(),
                    () => { return GameLogic.options._ui_color_day; },
                    (b) => {
                        GameLogic.options._ui_color_day = b;
                        if (GameLogic.options.on_ui_color_change != null) GameLogic.options.on_ui_color_change();
                        Sound.play_cursor(player_index);
                    }, true) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true,
                show_search = false
            });
            lang_part.Add(recolor_day);

            //add control for night_recolor
            this.add_control(this.recolor_night = new Control_Button_PopupList((string)null,
                Enumerable.Range(0, 39).Select(i => { return (object)string.Format(" \\IC[1203,{0}] {1} {2}", i <= 0 ? 37 : i, DataBase.system.terms.commands["options_ui_recolor_night"].name, i); }).ToArray(),
                    () => { return GameLogic.options._ui_color_night; },
                    (b) => 
                    {
                        GameLogic.options._ui_color_night = b;
                        if (GameLogic.options.on_ui_color_change != null) GameLogic.options.on_ui_color_change();
                        Sound.play_cursor(player_index);
                    }, true) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true,
                show_search = false
            });
            lang_part.Add(recolor_night);

            //back texture
            int color = GraphicSettings.ui_recolor;
            if (color <= GraphicSettings.ui_recolor) {
                color = 37;
            }
            // Five background choices. Each label uses icon 1204 + i in the variant held by color;
            // for example, entry 2 uses icon 1206.
            this.add_control(this.back_texture = new Control_Button_PopupList((string)null,
                        Enumerable.Range(0, 5).Select(i => { return (object)string.Format(" \\IC[{0},{1}] {2} {3}", 1204 + i, color, DataBase.system.terms.commands["options_ui_back_texture"].name, i); }).ToArray(),
                        () => { return GameLogic.options._ui_background; },
                        (b) => {
                            GameLogic.options._ui_background = b;
                            if (GameLogic.options.on_ui_color_change != null) GameLogic.options.on_ui_color_change();
                            Sound.play_cursor(player_index);
                        }, true) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true,
                show_search = false
            });
            lang_part.Add(back_texture);

            int ossp = lx + 4;
            int oph = button_height + 8;
            // Block heights use two controls per row, rounded up; the six checkbox and list
            // controls take 3 rows.
            var slider_part_h = (button_height + ossp + 2) * (int)Math.Ceiling(slider_part.Count / 2f);
            var lang_part_h = (button_height + ossp + 2) * (int)Math.Ceiling(lang_part.Count / 2f);

            int center_point = back_button.y - this.pageButtons[0].bottom - slider_part_h - lang_part_h;
            // Same shrink loop as the general page, taking three pixels off each row per pass.
            // Inside the loop, heights are computed from oph rather than button_height.
            while (center_point < 0) {
                ossp--;
                oph -= 2;
                slider_part_h = (oph + ossp + 2) * ((slider_part.Count + 1) / 2);
                lang_part_h = (oph + ossp + 2) * (int)Math.Ceiling(lang_part.Count / 2f);
                center_point = back_button.y - this.pageButtons[0].bottom - slider_part_h - lang_part_h;
            }

            // The first block starts one row below the tabs unless that is past the vertically
            // centered start, as on the general page.
            int center_point_2 = (back_button.y - this.pageButtons[0].bottom - slider_part_h - lang_part_h) / 2 + this.pageButtons[0].bottom;
            int parth_start = Mathf.Clamp(this.pageButtons[0].bottom + oph, 0, center_point_2);

            Rect header_rect = new Rect(
                0, parth_start, this.frame.width - lx, slider_part_h);
            this.frame.distribute_vertically(2, true, slider_part, header_rect);

            // The second block starts lx pixels below the first.
            Rect match_part = new Rect(0, header_rect.bottom + lx, this.frame.width - lx, lang_part_h);
            this.frame.distribute_vertically(2, true, lang_part, match_part);
            GraphicSettings.default_line_height = defaultLh;
        }

        /// <summary>
        /// Lays out the touch run-pause delay, the gameplay checkboxes and a block of buttons. From
        /// the map it also adds seasonal checkboxes and a DLC strip directly under the tabs.
        /// </summary>
        private void Create_GameplayPage() { //page_index 1

            int defaultLh = GraphicSettings.default_line_height;
            GraphicSettings.default_line_height = this.button_height;

            int space_between_buttons = 5;
            int half_width_minus_space = (frame.width - lx) / 2 - space_between_buttons;
            List<Control> lang_part = new List<Control>();
            List<Control> slider_part = new List<Control>();
            List<Control> misc_part = new List<Control>();

            if (Game_Options.touchinputmode_can_change) {
                Control_Label touchrunpause_control = new Control_Label((string)DataBase.system.terms.commands["options_touchrunpause"].name, alignment: 0);
                this.add_control(touchrunpause_control); slider_part.Add(touchrunpause_control);
            }

            if (Game_Options.touchinputmode_can_change) {
                // Popup position v stands for v * 10 acceleration frames, read back by integer
                // division. For example, 30 frames shows position 3 ("0.3s"), and 35 frames also
                // shows position 3.
                string[] options = new string[] {
                        "0",
                        "0.1s",
                        "0.2s",
                        "0.3s",
                        "0.4s",
                        "0.5s",
                };

                this.add_control(this.touchrunpause_popbutton = new Control_Button_PopupList("",
                    options, () => { return GameLogic.options.touch_acceleration_frames / 10; },
                    v => {
                        GameLogic.options.touch_acceleration_frames = v * 10;
                    }, true) { show_search = false });
                slider_part.Add(touchrunpause_popbutton);
            }

            // Offered only in debug mode and not from the map. Toggling it rebuilds the per-player
            // game arrays through reinitialize_variables_after_changing_maxplayers.
            if (ApplicationSettings.DebugMode && !from_map) {
                this.add_control(this.activate_multi_in_android_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_activate_multi_on_android"].name,
                    () => { return InputManager.multi_activate_in_android; },
                    toggle_multiplayer) {
                    width = half_width_minus_space,
                    height = button_height,
                    fixed_height = true
                });
                lang_part.Add(activate_multi_in_android_cb);
            }

            this.add_control(this.skipTutorials_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_skip_tutorials"].name,
                    () => { return GameLogic.options.SkipTutorials; },
                    b => { GameLogic.options.SkipTutorials = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(skipTutorials_cb);

            this.add_control(this.easy_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_easy"].name,
                    () => { return GameLogic.options.easy; },
                    b => { GameLogic.options.easy = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(easy_cb);

            this.add_control(this.default_running = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_default_running"].name,
                    () => { return GameLogic.options.always_run; },
                    b => { GameLogic.options.always_run = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(default_running);

            this.add_control(this.dialogue_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_dialogue_off"].name,
                    () => { return GameLogic.options.dialogue; },
                    b => { GameLogic.options.dialogue = b; Sound.play_cursor(player_index); }) {
                width = half_width_minus_space,
                height = button_height,
                fixed_height = true
            });
            lang_part.Add(dialogue_cb);

            // These buttons are created without add_control; the loop after the checkbox layout
            // adds them to the window.
            if (InputManager.should_show_button_hints(player_index)) {
                var keys_text = DataBase.system.terms.commands["options_custom_controls"].name;
                int keys_w = (measure_text_ex(keys_text, -1).max_x + lx * 4);
                this.map_controls_btn = new Control_Button(keys_text, open_custom_controls) {
                    width = keys_w,
                    fixed_width = true,
                };
                misc_part.Add(map_controls_btn);
            }

            if (from_map) {
                var cheatcodes_text = DataBase.system.terms.commands["options_cheatcodes"].name;
                int cheatcodes_w = (measure_text_ex(cheatcodes_text, -1).max_x + lx * 2);
                // Passes this window to the open_cheatcodes callback set by the owner.
                this.cheatcodes_btn = new Control_Button(cheatcodes_text, () => { open_cheatcodes(this); }) {
                    width = cheatcodes_w,
                    fixed_width = true,
                };
                misc_part.Add(cheatcodes_btn);
            }

            if (Game_Options.cloud_saves_mngmt_possible) {
                var cloud_saves_mngmt = DataBase.system.terms.commands["options_cloud_saves_mngmt"].name;
                int cloudsaves_w = (measure_text_ex(cloud_saves_mngmt, -1).max_x + lx * 2);
                this.cloud_saves_mngmt_btn = new Control_Button(cloud_saves_mngmt, internal_cloud_saves_mngmt) { width = cloudsaves_w, fixed_width = true };
                misc_part.Add(cloud_saves_mngmt_btn);
            }

            if (Game_Options.restore_purchases_possible && !from_map) {
                var purchases_text = DataBase.system.terms.commands["options_restore_purchases"].name;
                int purchases_w = (measure_text_ex(purchases_text, -1).max_x + lx * 2);
                this.restore_purchases_btn = new Control_Button(purchases_text, restore_purchases) { width = purchases_w, fixed_width = true };
                misc_part.Add(restore_purchases_btn);
            }
           
            // Each active season adds a checkbox that is checked when its game variable holds this
            // season's year. All three reuse seasonal_cb, so if several seasons match, the field
            // keeps the last one.
            if (from_map) {
                int month = DateTime.Now.Month;
                int day = DateTime.Now.Day;

                bool halloween = SeasonalEvent.IsHalloween(month, day);
                if (halloween) {
                    this.add_control(this.seasonal_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_skip_seasonal_event"].name,
                        () => { return GameLogic.variables[201] == DateTime.Now.Year; },
                        toggle_skip_halloween) {
                        width = half_width_minus_space,
                        height = button_height,
                        fixed_height = true
                    });
                    lang_part.Add(seasonal_cb);
                }

                bool xmas = SeasonalEvent.IsXmas(month, day);
                if (xmas) {
                    // Subtracting 31 days before reading the year makes dates early in a year
                    // count toward the previous year's season, the same value toggle_skip_Xmas
                    // writes.
                    int year = (DateTime.Now - TimeSpan.FromDays(31)).Year;

                    this.add_control(this.seasonal_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_skip_seasonal_event"].name,
                        () => { return GameLogic.variables[202] == year; },
                        toggle_skip_Xmas) {
                        width = half_width_minus_space,
                        height = button_height,
                        fixed_height = true
                    });
                    lang_part.Add(seasonal_cb);
                }

                bool carnival = SeasonalEvent.IsCarnival(month, day);
                if (carnival) {
                    this.add_control(this.seasonal_cb = new Control_CheckBoxLabel((string)DataBase.system.terms.commands["options_skip_seasonal_event"].name,
                        () => { return GameLogic.variables[220] == DateTime.Now.Year; },
                        toggle_skip_carnival) {
                        width = half_width_minus_space,
                        height = button_height,
                        fixed_height = true
                    });
                    lang_part.Add(seasonal_cb);
                }
            }

            int ossp = lx + 4;
            int oph = button_height + 8;
            // Initial heights use button_height plus the gap; once the loop starts shrinking, they
            // are recomputed from oph. The fit test subtracts 24 pixels that the later centering
            // does not.
            var slider_part_h = (button_height + ossp + 2) * (int)Math.Ceiling(slider_part.Count / 2f);
            var lang_part_h = (button_height + ossp + 2) * (int)Math.Ceiling(lang_part.Count / 2f);
            // Same rule as the general page: up to two buttons get a row each, and three or more
            // are paired.
            var misc_one_rows = misc_part.Count;
            if (misc_one_rows > 2) {
                misc_one_rows = (misc_part.Count + 1) / 2;
            }
            int misc_part_h = (oph + ossp + 2) * misc_one_rows;

            int center_point = this.back_button.y - pageButtons[0].bottom - 24 - slider_part_h - lang_part_h - misc_part_h;
            while (center_point < 0) {
                ossp--;
                oph -= 2;
                slider_part_h = (oph + ossp + 2) * ((slider_part.Count + 1) / 2);
                lang_part_h = (oph + ossp + 2) * (int)Math.Ceiling(lang_part.Count / 2f);
                misc_part_h = (oph + ossp + 2) * misc_one_rows;
                center_point = this.back_button.y - pageButtons[0].bottom - 24 - slider_part_h - lang_part_h - misc_part_h;
            }

            int center_point_2 = (back_button.y - pageButtons[0].bottom - slider_part_h - lang_part_h - misc_part_h) / 2 + pageButtons[0].bottom;
            int parth_start = Mathf.Clamp(pageButtons[0].bottom + oph, 0, center_point_2);

            Rect first_rect = new Rect(
                0, parth_start, this.frame.width - lx, slider_part_h);
            Rect first_rect_2 = new Rect(
                0, first_rect.bottom, this.frame.width - lx, lang_part_h);
            this.frame.distribute_vertically(2, true, slider_part, first_rect);
            this.frame.distribute_vertically(2, true, lang_part, first_rect_2);
            // The buttons join the window only now, after the checkbox blocks are placed, and are
            // laid out 12 pixels below them.
            foreach (var c in misc_part) {
                this.add_control(c);
            }
            // With an odd count above two, the last button sits alone on its row, so its cursor
            // rect spans the full frame width. With exactly two, each has its own row and each
            // rect spans the frame.
            if (misc_part.Count > 2) {
                this.frame.distribute_vertically(2, false, misc_part, new Rect(0, first_rect_2.bottom + 12, width, misc_part_h));
                if (misc_part.Count % 2 != 0) {
                    var last = misc_part.Last() as Control_Button;
                    last.cursor_destination_rect = new Rect(0, last.y, frame.width, last.height);
                }
            }
            else {
                this.frame.distribute_vertically(1, false, misc_part, new Rect(0, first_rect_2.bottom + 12, width, misc_part_h));
                if (misc_part.Count == 2) {
                    foreach (var cel in misc_part) {
                        var cb = cel as Control_Button;
                        cb.cursor_destination_rect = new Rect(0, cb.y, frame.width, cb.height);
                    }
                }
            }

            // With fewer than three buttons, the custom controls and cheat codes buttons are
            // centered horizontally.
            if (map_controls_btn != null && misc_part.Count < 3) {
                int x_pos = (this.width - map_controls_btn.width) / 2;
                map_controls_btn.x = x_pos;
            }
            if (map_controls_btn != null)  map_controls_btn.active = InputManager.should_show_button_hints(player_index);

            if (touchinputmode_popbutton != null) {
                this.cursor_destination_rect_full_width(touchinputmode_popbutton.button);
                this.cursor_destination_rect_full_width(touchrunpause_popbutton.button);
            }

            if ( cheatcodes_btn != null && misc_part.Count < 3) {
                int x_pos = (this.width - cheatcodes_btn.width) / 2;
                cheatcodes_btn.x = x_pos;
                this.cursor_destination_rect_full_width(cheatcodes_btn, 0, 48);
            }

            // Creates one locked, unselectable button per visible DLC and lays them out left to
            // right under the tabs. refresh_dlcs then gives each one its real icon and action.
            if (from_map) {
                dlc_to_show = new System.Collections.Generic.List<DLC>();
                foreach (var dlc in all_dlc_to_show) {
                    var dlcdata = DlcData.data[dlc];
                    if (dlcdata.visible) {
                        dlc_to_show.Add(dlc);
                    }
                }

                var all_dlc_buttons = new List<Control_Button>();

                for (int i = 0; i < dlc_to_show.Count; i++) {
                    var btn = new Control_Button(string.Format("\\RP\\I[{0}]", locked_icon_index), () => {
                        Sound.play_cursor(this.player_index);
                    });

                    btn.selectable = false;

                    all_dlc_buttons.Add(btn);

                    this.add_control(btn);

                }


                dlc_buttons = all_dlc_buttons.ToArray();

                // Each slot is dlc_buttons_height + 12 wide, so three buttons give a strip 3 * 36
                // = 108 pixels wide and dlc_buttons_height + lx tall.
                this.frame.distribute_horizontal(1, dlc_buttons, new Rect(0, this.pageButtons[0].bottom, all_dlc_buttons.Count * (dlc_buttons_height + 12), dlc_buttons_height + lx));

                this.refresh_dlcs();


                // Searching from the end finds the rightmost usable DLC button and stretches its
                // cursor rect to the frame's right edge.
                for (int i = dlc_buttons.Length - 1; i >= 0; i--) {
                    var control = dlc_buttons[i];
                    if (control.visible && control.selectable) {
                        control.cursor_destination_rect = new Rect(control.x, control.y, frame.width - control.x, control.height);
                        break;
                    }
                }
            }

            GraphicSettings.default_line_height = defaultLh;
        }

        /// <summary>
        /// Checking stores the season's year (shifted back 31 days, as in the checkbox getter) and
        /// clears switch 127. Unchecking zeroes the variable and sets the switch again.
        /// </summary>
        private void toggle_skip_Xmas(bool b) {

            int year_last = (DateTime.Now - TimeSpan.FromDays(31)).Year;

            if (b) {
                GameLogic.variables[202] = year_last;
                GameLogic.switches[127] = false;
            }
            else {
                GameLogic.variables[202] = 0;
                GameLogic.switches[127] = true;
            }
            Sound.play_cursor(this.player_index);
        }

        /// <summary>
        /// Same pattern with variable 220 and switch 139, keyed to the current year.
        /// </summary>
        private void toggle_skip_carnival(bool b) {
            if (b) {
                GameLogic.variables[220] = DateTime.Now.Year;
                GameLogic.switches[139] = false;
            }
            else {
                GameLogic.variables[220] = 0;
                GameLogic.switches[139] = true;
            }
            Sound.play_cursor(this.player_index);
        }

        /// <summary>
        /// Same pattern with variable 201 and switch 126, keyed to the current year.
        /// </summary>
        private void toggle_skip_halloween(bool b) {
            if (b) {
                GameLogic.variables[201] = DateTime.Now.Year;
                GameLogic.switches[126] = false;
            }
            else {
                GameLogic.variables[201] = 0;
                GameLogic.switches[126] = true;
            }
            Sound.play_cursor(this.player_index);
        }

        /// <summary>
        /// Stores the index in the static field, which make_controls_list reads to pick the page,
        /// and invalidates the window. Because the field is static, the chosen tab is also used the
        /// next time the window opens. Returns true for the button and trigger callbacks.
        /// </summary>
        private bool select_page(int i) {
			current_page_index = i;
			this.Invalidate();
			Sound.play_ok();
			return true;
        }

        /// <summary>
        /// Turning this on allows four players and controllers and turns off the touch-friendly UI;
        /// turning it off returns to one. Input is reset before the game arrays are resized,
        /// because the rebuild reads InputManager.PlayerCount.
        /// </summary>
        private void toggle_multiplayer(bool multiplayer_on) {
            InputManager.multi_activate_in_android = multiplayer_on;
            InputManager.touch_friendly_ui = !multiplayer_on;
            if (multiplayer_on) {
                MultiplayerSettings.maxPlayers = 4;
                MultiplayerSettings.maxControllers = 4;
            }
            else {
                MultiplayerSettings.maxPlayers = 1;
                MultiplayerSettings.maxControllers = 1;
            }
            InputManager.reset();
            reinitialize_variables_after_changing_maxplayers();
            Sound.play_cursor(player_index);
        }

        /// <summary>
        /// All six arrays are first sized to maxPlayers. Messages, parties, players and troops are
        /// then replaced by arrays of PlayerCount new objects, each built with its player index.
        /// Battle managers and blocking windows keep maxPlayers empty slots.
        /// </summary>
        public void reinitialize_variables_after_changing_maxplayers() {
            GameLogic.messages = new Game_Message[MultiplayerSettings.maxPlayers];
            GameLogic.parties = new Game_Party[MultiplayerSettings.maxPlayers];
            GameLogic.players = new Game_Player[MultiplayerSettings.maxPlayers];
            GameLogic.troops = new Game_Troop[MultiplayerSettings.maxPlayers];
            GameLogic.battlemanagers = new BattleManager[MultiplayerSettings.maxPlayers];
            Game_Temp.player_blocking_windows = new Window[MultiplayerSettings.maxPlayers];
            GameLogic.messages = PELRILOR.Base.Extensions.Times(InputManager.PlayerCount).Select(i => { return new Game_Message() { player_index = i }; }).ToArray();
            GameLogic.parties = PELRILOR.Base.Extensions.Times(InputManager.PlayerCount).Select(i => { return new Game_Party(i); }).ToArray();
            GameLogic.players = PELRILOR.Base.Extensions.Times(InputManager.PlayerCount).Select(i => { return new Game_Player(i); }).ToArray();
            GameLogic.troops = PELRILOR.Base.Extensions.Times(InputManager.PlayerCount).Select(i => { return new Game_Troop(i); }).ToArray();
        }

        /// <summary>
        /// Clears the received flag before asking the platform to refresh purchases, so the wait
        /// covers fresh results. A locked message stays up until update_purchase_restore, hooked
        /// into the message manager's update, replaces it on success or on error.
        /// </summary>
        private bool restore_purchases(Point arg) {
            DlcData.got_dlc_list = false;
            this.waiting_dlc_list = true;
            
            GamePlatformProxyBase.OnRefreshPurchases();

            MessageManager.create(this.player_index, Vocab.command("options_purchases_recovering"), false);
            MessageManager.special_update += this.update_purchase_restore;
            MessageManager.next_page_locked = true;

            Sound.play_ok();
            return true;
        }



        /// <summary>
        /// Sets a control's cursor highlight to its row inside the frame, then overrides x and
        /// width so the highlight runs from left_offset to right_offset short of the right edge.
        /// For example, offsets 24 and 24 on a 500-wide frame give x 24 and width 452.
        /// </summary>
        private void cursor_destination_rect_full_width(Control_Selectable control, int left_offset = 48, int right_offset = 0) {
            control.cursor_destination_rect = frame.get_child_rect(new Rect(frame.rectangle), control);
            control.cursor_destination_rect.x = left_offset;
            control.cursor_destination_rect.width = frame.width - left_offset - right_offset;
        }

        /// <summary>
        /// dlc_buttons and dlc_to_show share indices, so this runs only after the strip is built.
        /// Each visible DLC's button becomes one of three states, checked in this order: on (its
        /// switch is set), showing the DLC's own icon with a disable prompt; installed but off,
        /// showing the vocab icon with an enable prompt; otherwise locked.
        /// </summary>
        private void refresh_dlcs() {
            for (int i = 0; i < dlc_to_show.Count; i++) {

                var dlc = DlcData.data[dlc_to_show[i]];
                var btn = dlc_buttons[i];
                var new_icon_index = 0;
                if (dlc.visible) {
                    bool dlc_trigger = false;


                    switch (dlc_to_show[i]) {
                        case DLC.DLC1_Survival:
                            dlc_trigger = GameLogic.switches[131];
                            new_icon_index = DataBase.system.terms.vocab[404].icon_index;
                            break;

                        case DLC.fDLC1_Unbreakable:
                            dlc_trigger = GameLogic.switches[132];
                            new_icon_index = DataBase.system.terms.vocab[405].icon_index;
                            break;

                        case DLC.fDLC2_IronMode:
                            dlc_trigger = GameLogic.switches[133];
                            new_icon_index = DataBase.system.terms.vocab[406].icon_index;
                            break;

                        case DLC.fDLC3_RandomWorld:
                            dlc_trigger = GameLogic.switches[134];
                            new_icon_index = DataBase.system.terms.vocab[407].icon_index;
                            break;

                        case DLC.fDLC4_ClassicMode:
                            dlc_trigger = GameLogic.switches[135];
                            new_icon_index = DataBase.system.terms.vocab[408].icon_index;
                            break;
                    }


                    if (dlc_trigger) {
                        btn.setup(string.Format("\\I[{0}]", dlc.icon_index), p => prompt_disable_mod(p, dlc, this));
                        btn.active = true;
                        btn.visible = true;
                        btn.selectable = true;
                    }
                    else if (dlc.installed_locally) {
                        btn.setup(string.Format("\\I[{0}]", new_icon_index), p => prompt_enable_mod(p, dlc, this));
                        btn.active = true;
                        btn.visible = true;
                        btn.selectable = true;
                    }
                    else if (btn.visible) {
                        btn.visible = true;
                        btn.setup(string.Format("\\I[{0}]", locked_icon_index), p => { Sound.play_buzzer(); return true; });
                        btn.selectable = false; 
                        frame.Invalidate(false);
                    }
                }
            }
        }

        /// <summary>
        /// Offers two command-term choices. The first runs enable_mod with false. The second, which
        /// MessageCancelType.Second also selects, deactivates and then reactivates the calling
        /// window.
        /// </summary>
        private bool prompt_disable_mod(Point arg, DlcData dLC, Window_Base caller) {
            MessageManager.create_with_choices(player_index, string.Format(Vocab.command("options_dlc_disable"), dLC.gameplay_name), new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name }, new Action[] {
                () => {
                    //apply
                    this.enable_mod(dLC, false);
                },
                () => {
                    caller?.deactivate();
                    caller?.activate();
                }
            }, MessageCancelType.Second, false);
            return true;
        }

        /// <summary>
        /// The enable prompt follows the same pattern. fDLC2_IronMode asks for a second
        /// confirmation before enable_mod runs, and declining either prompt reactivates the caller.
        /// </summary>
        private bool prompt_enable_mod(Point arg, DlcData dLC, Window_Base caller) {
            MessageManager.create_with_choices(player_index, string.Format(Vocab.command("options_dlc_enable"), dLC.gameplay_name), new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name }, new Action[] {
                () => {
                    //apply and ask.
                    if (dLC.code == DLC.fDLC2_IronMode) {
                        MessageManager.create_with_choices(player_index, string.Format(Vocab.command("option_dlc_ironmode_sure"), dLC.gameplay_name), new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name }, new Action[] {
                            () => {
                                this.enable_mod(dLC, true);
                            },
                            () => {
                                caller?.deactivate();
                                caller?.activate();
                            }
                        }, MessageCancelType.Second, false);
                    }
                    else
                    this.enable_mod(dLC, true);
                },
                () => {
                    caller?.deactivate();
                    caller?.activate();
                }
            }, MessageCancelType.Second, false);
            return true;
        }

        /// <summary>
        /// Writes the switch for the DLC code, redraws the buttons and selects this window again.
        /// </summary>
        private void enable_mod(DlcData dLC, bool v) {
            switch (dLC.code) {
                case DLC.DLC1_Survival: GameLogic.switches[131] = v; break;
                case DLC.fDLC1_Unbreakable: GameLogic.switches[132] = v; break;
                case DLC.fDLC2_IronMode: GameLogic.switches[133] = v; break;
                case DLC.fDLC3_RandomWorld: GameLogic.switches[134] = v; break;
                case DLC.fDLC4_ClassicMode: GameLogic.switches[135] = v; break;
            }

            this.refresh_dlcs();
            WindowManager.Select(player_index, this);
            var selected = Control.selected_control(player_index);

            // If the player's selected control is null, disposed or hidden after the refresh,
            // tab_pressed moves focus elsewhere.
            if (selected == null || selected.disposed || !selected.visible) {
                this.tab_pressed();
            }
        }

        /// <summary>
        /// Stores the background volume and, when no preview is running, borrows the effects
        /// volume. The old effects level goes to stored_volume, effects take the slider value for
        /// the cursor sound, and update() restores the old level after 15 updates. Moves during
        /// those updates skip the borrow, so the saved original is never overwritten by a preview
        /// value.
        /// </summary>
        private void set_background_voume(float value) {
            GameLogic.options.background_volume = value;
            if (stored_volume_counter <= 0) {
                stored_volume = GameLogic.options.effects_volume;
                stored_volume_counter = 15;
                GameLogic.options.effects_volume = value;
                Sound.play_cursor(player_index);
            }
        }

        /// <summary>
        /// A direct effects change drops any saved value so update() and close() do not undo it.
        /// The counter keeps running but finds nothing to restore.
        /// </summary>
        private void set_effect_volume(float value) {
            GameLogic.options.effects_volume = value;
            stored_volume = -1;
            Sound.play_cursor(player_index);
        }

        /// <summary>
        /// Same preview scheme as set_background_voume. For example, with effects at 0.8 and music
        /// moved to 0.3, effects read 0.3 for 15 updates and then 0.8 again.
        /// </summary>
        private void set_music_volume(float value) {
            GameLogic.options.music_volume = value;
            if (stored_volume_counter <= 0) {
                stored_volume = GameLogic.options.effects_volume;
                stored_volume_counter = 15;
                GameLogic.options.effects_volume = value;
                Sound.play_cursor(player_index);
            }
        }

        /// <summary>
        /// Maps the stored movement mode to a popup position; any mode not listed falls back to 0.
        /// </summary>
        private int getInputIndex() {
            switch (GameLogic.options.touch_move_mode) {
                case MovementVirtualControlMode.FullScreenAnalog: return 3;
                case MovementVirtualControlMode.FixedDigital: return 2;
                case MovementVirtualControlMode.FixedAnalog: return 1;
                default: case MovementVirtualControlMode.Analog: return 0;
            }
        }

        /// <summary>
        /// Position 0, or any other value not listed, gives analog movement with fixed digital
        /// buttons. Position 1 gives fixed analog movement, 2 fixed digital movement, and 3
        /// full-screen analog for both movement and buttons.
        /// </summary>
        private void change_inputmode(int inputIndex) {
            MovementVirtualControlMode last_mode = GameLogic.options.touch_move_mode;

            MovementVirtualControlMode move = MovementVirtualControlMode.Analog;
            ButtonsVirtualControlMode buttons = ButtonsVirtualControlMode.FixedDigital;

            if (inputIndex == 1) {
                move = MovementVirtualControlMode.FixedAnalog;
                buttons = ButtonsVirtualControlMode.FixedDigital;
            }
            else if (inputIndex == 2) {
                move = MovementVirtualControlMode.FixedDigital;
                buttons = ButtonsVirtualControlMode.FixedDigital;
            }
            else if (inputIndex == 3) {
                move = MovementVirtualControlMode.FullScreenAnalog;
                buttons = ButtonsVirtualControlMode.FullScreenAnalog;
            }
            // Common event 540 is reserved only when the movement mode actually changes;
            // re-picking the same position skips it.
            if (move != last_mode) {
                GameLogic.temp.reserve_common_event(player_index, 540);
            }

            GameLogic.options.touch_move_mode = move;
            GameLogic.options.touch_buttons_mode = buttons;


        }

        /// <summary>
        /// Hints are attached per page to whichever of that page's fields are set. Page 0 uses the
        /// sliders without null checks, because that page always creates them. Any index other than
        /// 1 or 2 takes the page 0 branch.
        /// </summary>
        private void add_hints(int opacity) {
            bool should_clear_input = false;
            switch (current_page_index) {
                default:
                case 0:
                    if (mute_cb != null) this.mute_cb.add_hint(DataBase.system.terms.vocab["options_mute_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (language_popbutton != null) this.language_popbutton.add_hint(DataBase.system.terms.vocab["options_language_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (offset_button != null && !from_map) this.offset_button.add_hint(DataBase.system.terms.vocab["options_offsets_desc"].ToStringEx(false), should_clear_input, opacity);
                    this.bgm_slider.add_hint(DataBase.system.terms.vocab["options_music_desc"].ToStringEx(false), should_clear_input, opacity);
                    this.effects_slider.add_hint(DataBase.system.terms.vocab["options_effects_desc"].ToStringEx(false), should_clear_input, opacity);
                    this.bgs_slider.add_hint(DataBase.system.terms.vocab["options_bgsvol_desc"].ToStringEx(false), should_clear_input, opacity);
                    break;

                case 1:
                    if (shaders_cb != null) this.shaders_cb.add_hint(DataBase.system.terms.vocab["options_watershaders_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (skipTutorials_cb != null) this.skipTutorials_cb.add_hint(DataBase.system.terms.vocab["options_skip_tutorials_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (easy_cb != null) this.easy_cb.add_hint(DataBase.system.terms.vocab["options_easy_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (dialogue_cb != null) this.dialogue_cb.add_hint(DataBase.system.terms.vocab["options_dialogue_off_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (default_running != null) this.default_running.add_hint(DataBase.system.terms.vocab["options_default_running_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (map_controls_btn != null) this.map_controls_btn.add_hint(DataBase.system.terms.vocab["options_custom_controls_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (report_problem_btn != null) this.report_problem_btn.add_hint(DataBase.system.terms.vocab["options_report_problem_desc"].ToStringEx(false), should_clear_input, opacity);
                    if (cheatcodes_btn != null) this.cheatcodes_btn.add_hint(DataBase.system.terms.vocab["options_cheatcodes_desc"].ToStringEx(false), should_clear_input, opacity);
                    break;

                case 2:
                    if (recolor_day != null) {
                        this.recolor_day.add_hint(DataBase.system.terms.vocab["options_ui_recolor_day_desc"].ToStringEx(false), should_clear_input, opacity);
                        this.recolor_night.add_hint(DataBase.system.terms.vocab["options_ui_recolor_night_desc"].ToStringEx(false), should_clear_input, opacity);
                            this.back_texture.add_hint(DataBase.system.terms.vocab["options_ui_back_texture_desc"].ToStringEx(false), should_clear_input, opacity);
                    }
                    break;
            }
        }

        /// <summary>
        /// Centers the feedback hint horizontally just below the window. If its bottom, plus 24
        /// pixels and scaled by the viewport zoom, would pass the render height, the hint moves to
        /// the window's top instead.
        /// </summary>
        public override void show_feedback(string text, float duration_s = 1.5F, Point hint_start_pos = default(Point), int opacity = 164) {
            hint_start_pos.X = this.rectangle.Width / 2;
            hint_start_pos.Y = this.rectangle.Height + 4;
            if (((hint_start_pos.Y + this.y + 24) * this.viewport.zoom) > GraphicSettings.render_height) {
                hint_start_pos.Y = 0;
            }
            base.show_feedback(text, duration_s, hint_start_pos: hint_start_pos, opacity: opacity);
        }

        /// <summary>
        /// option_count only sizes the starting slider rectangles.
        /// </summary>
        private static int option_count = 4;
        static int current_page_index = 0;

        /// <summary>
        /// Static, so it plays the cursor sound for player 0. apply() runs right away, so the
        /// language choice takes effect before the window closes.
        /// </summary>
        private static void change_language(int new_language_option) {
			GameLogic.options._favored_language = new_language_option;
			GameLogic.options.apply();
			Sound.play_cursor(0);
		}

		/// <summary>
		/// Applies the mute option to the sound system immediately instead of waiting for
		/// save_close.
		/// </summary>
		private void SetTempMute() {
			Sound.Mute = GameLogic.options.mute;
		}

		/// <summary>
		/// Same steps as open_custom_controls.
		/// </summary>
		private bool open_workshop_window(Point arg) {
			this.controls_help_window = new Window_Help(player_index, 680, 48);
			this.controls_window = new Window_ControlsConfiguration(player_index, controls_help_window, 680, 360);
			this.controls_header_window = new Window_Base(0, 0, controls_window.width, 48, 0);
			this.controls_window.set_handler(":cancel", this.close_custom_controls);
			this.controls_window.center();
			this.controls_header_window.x = this.controls_help_window.x = this.controls_window.x;
			this.controls_header_window.y = controls_window.y - controls_header_window.height;
			this.controls_header_window.draw_text_ex(6, 0, ((CompiledRegexGame.convert_escape_characters_game(Vocab.command("set_controls_header"), player_index))), this.controls_header_window.contents.width - 6, 24);
			this.controls_help_window.y = this.controls_window.bottom;
			this.show_popups(controls_header_window, controls_window, controls_help_window);
			return true;
		}

		private void internal_report_error() {
            this.report_error(this);
		}

        /// <summary>
        /// Opens the cloud saves popup five layers above this window and selects it for player 0;
        /// its OK event dismisses it.
        /// </summary>
        private void internal_cloud_saves_mngmt() {
            this.cloud_saves_window = new Window_CloudSaves();
            this.cloud_saves_window.viewport = this.viewport;
            this.cloud_saves_window.z = this.z + 5;
            this.cloud_saves_window.ok_clicked += this.close_cloud_saves_mngmt;
            this.cloud_saves_window.center();
            WindowManager.Select(0, this.cloud_saves_window);
            this.show_popup(this.cloud_saves_window);
        }

        private void close_cloud_saves_mngmt() {
            this.dismiss_popup(this.cloud_saves_window);
        }

        /// <summary>
        /// Restoring asks first. Only the confirm path changes anything; cancel just dismisses the
        /// popup.
        /// </summary>
        private bool options_restore() {
            //open confirm window
            restoreConfirm = new Window_Pop_RemoveConfirm(Vocab.@get("options_restore_confirm"), 350, 150);
            restoreConfirm.ok_clicked += confirmed_restore;
            restoreConfirm.cancel_clicked += () => { dismiss_popup(restoreConfirm); };
            show_popup(restoreConfirm);
            return true;
        }

        /// <summary>
        /// Resets and applies the defaults. If the default language differs from the loaded one,
        /// the dictionary is reloaded and the change announced, then the window saves and closes.
        /// </summary>
        void confirmed_restore() {
            //do restore
            dismiss_popup(restoreConfirm);
            GameLogic.options.reset_default();
            GameLogic.options.apply();
            if (LocString.lang != GameLogic.options.active_language_id) {
                DataBase.load_dictionary(GameLogic.options.active_language_id, false);
                LocString.lang = GameLogic.options.active_language_id;
                Game_Options.OnLanguageChanged();
            }
            save_close();
        }


        /// <summary>
        /// Position 0 is full screen, 1 and 2 are the exact 960x540 and 1280x720 back buffers, and
        /// 3 is any other size.
        /// </summary>
        private int get_display_setting() {
            if (Graphics.Manager.IsFullScreen) return 0;
            if (Graphics.Manager.PreferredBackBufferWidth == 960 && Graphics.Manager.PreferredBackBufferHeight == 540) return 1;
            if (Graphics.Manager.PreferredBackBufferWidth == 1280 && Graphics.Manager.PreferredBackBufferHeight == 720) return 2;
            return 3;
        }

        /// <summary>
        /// Does nothing, not even play the sound, when no resize hook is set. Position 3 re-applies
        /// the current back buffer size in windowed mode.
        /// </summary>
        private void apply_display_setting(int i) {
            if (GraphicSettings.resize == null) return;
            Sound.play_cursor(player_index);
            switch (i) {
                case 0: GraphicSettings.resize(true, 0, 0); break;
                case 1: GraphicSettings.resize(false, 960, 540); break;
                case 2: GraphicSettings.resize(false, 1280, 720); break;
                case 3: GraphicSettings.resize(false, Graphics.Manager.PreferredBackBufferWidth, Graphics.Manager.PreferredBackBufferHeight); break;
            }

        }

        private void alr(int i) {
            this.apply_display_setting(i);
        }

        private void amb(bool b) {
            GameLogic.options.disable_gp1_pl1 = b;
            Sound.play_cursor(this.player_index);
        }

        /// <summary>
        /// Returns position 0 or 1 of the music popup; any mode other than MOD_MUSIC reads as 1.
        /// </summary>
        private int get_music_setting() {
            if (Sound.mode == SoundMode.MOD_MUSIC) return 0;
            return 1;
        }
        private void apply_music_setting(int i) {
            Sound.play_cursor(player_index);
            switch (i) {
                case 0: Sound.mode = SoundMode.MOD_MUSIC; break;
                case 1: Sound.mode = SoundMode.COMPOSER_MUSIC; break;
            }
        }

        public event Action on_close;

		/// <summary>
		/// The cancel sound and on_close run before close(). Options are applied after close() has
		/// restored any borrowed effects volume. From the map outside survival mode, each party's
		/// survival states are cleared, and pause handlers are re-added when touch testing is on or
		/// the hybrid pad is off.
		/// </summary>
		private void save_close() {
			Sound.play_cancel();

            on_close?.Invoke();
			this.close();

			GameLogic.applyOptions();

            if (from_map && !GameLogic.IsSurvivalMode) {
                foreach(var party in GameLogic.parties) {
                    if (party != null) party.clear_suvival_states();
                }
            }

            if (InputManager.testing_touch || InputManager.hybridgamepad_deactivated) {
                InputManager.add_handlers_pause();
            }
		}

        /// <summary>
        /// Stacks the named scene over the current one.
        /// </summary>
        private void open_overscan() {
            SceneManagerProxy.stack_scene("Scene_Overscan");
        }

        private void open_offsets() {
            SceneManagerProxy.stack_scene("Scene_Offsets");
        }

        /// <summary>
        /// Builds three stacked popups: the header above, the controls window centered, and the
        /// help below, all at the controls window's x. Cancel on the controls window runs
        /// close_custom_controls.
        /// </summary>
        private bool open_custom_controls() {
            this.controls_help_window = new Window_Help(player_index, 680, 48);
            this.controls_window = new Window_ControlsConfiguration(player_index, controls_help_window, 680, 360);
            this.controls_header_window = new Window_Base(0, 0, controls_window.width, 48, 0);
            this.controls_window.set_handler(":cancel", this.close_custom_controls);
            this.controls_window.center();
            this.controls_header_window.x = this.controls_help_window.x = this.controls_window.x;
            this.controls_header_window.y = controls_window.y - controls_header_window.height;
            this.controls_header_window.draw_text_ex(6, 0, ((CompiledRegexGame.convert_escape_characters_game(Vocab.command("set_controls_header"), player_index))), this.controls_header_window.contents.width - 6, 24);
            this.controls_help_window.y = this.controls_window.bottom;
            this.show_popups(controls_header_window, controls_window, controls_help_window);
            return true;
        }

		/// <summary>
		/// Cancel first closes the controls popup if one is open. Otherwise it re-enables pause
		/// when opened from the map and lets the selected control consume the cancel. Only after
		/// that does it save and close, and once disposed it reports the cancel as handled.
		/// </summary>
		public override bool on_cancel_pressed() {
			if (this.controls_window != null) {
				close_custom_controls();
				controls_window = null;
				return true;
			}
			if (from_map) InputManager.enablePause();
            var subcontrol = (IMovableCursor)frame.subcontrol_with_interface(typeof(IMovableCursor)); // get selectable control
            if (subcontrol != null && subcontrol.on_cancel_pressed()) return true; // the control might return true to not close
            this.save_close();
            if (this.disposed) return true; // closed
            return base.on_cancel_pressed();
		}

		/// <summary>
		/// Dismisses the three popups together and raises controls_changed.
		/// </summary>
		private void close_custom_controls() {
			this.dismiss_popups_rpg(this.controls_header_window, this.controls_window, this.controls_help_window);
			if (this.controls_changed != null) this.controls_changed();
		}

		public event Action controls_changed;

        /// <summary>
        /// Polled by the message manager while a restore is pending. On success or on error it
        /// advances the locked message, shows the result, unsubscribes and clears the flag, so its
        /// work runs once.
        /// </summary>
        public void update_purchase_restore() {
            if (!waiting_dlc_list) return;

            if (DlcData.got_dlc_list) {
                MessageManager.next_page();
                MessageManager.create(player_index, Vocab.command("options_purchases_restored_succesfully"), false);
                MessageManager.special_update -= update_purchase_restore;
                waiting_dlc_list = false;
            }
            else if(DlcData.error_with_dlc_list) {
                MessageManager.next_page();
                MessageManager.create(player_index, Vocab.command("options_restore_failed"), false);
                MessageManager.special_update -= update_purchase_restore;
                waiting_dlc_list = false;
            }
        }

        /// <summary>
        /// Each update ticks the popup and counts down the volume preview, restoring the saved
        /// effects level when it reaches zero. While inputcounter runs it clears gamepad input, and
        /// on its last tick it re-locks the virtual pad.
        /// </summary>
        public override void update() {

            if (discord_qr_code_window != null) {
                this.discord_qr_code_window.update();
            }

            if (stored_volume_counter > 0) {
                stored_volume_counter--;
                if (stored_volume_counter == 0 && stored_volume != -1) {
                    GameLogic.options.effects_volume = stored_volume;
                    stored_volume = -1;
                }
            }
            if (inputcounter > 0) {
                inputcounter--;
                if (inputcounter > 0) {
                    InputManager.clearGamepad();
                }
                else if (inputcounter <= 0) {
                    VirtualGamepad_Hybrid.pad_active_forced = false;
                    InputManager.add_virtualgamepad_lock("SCENE_LOCK");
                }
            }
            base.update();
        }

        /// <summary>
        /// Undoes anything still pending: a borrowed effects volume, the forced virtual pad, and
        /// the sound state saved in the constructor. If music is not paused, it pauses when resumed
        /// is set, and otherwise stops the BGM when opened from the map.
        /// </summary>
        public override Window_Base close() {
            if (this.stored_volume != -1) {
                GameLogic.options.effects_volume = stored_volume;
                this.stored_volume = -1;
            }
            if (inputcounter > 0) {
                VirtualGamepad_Hybrid.pad_active_forced = false;
                InputManager.add_virtualgamepad_lock("SCENE_LOCK");
            }
            if (BGS.last == test_bgs) new BGS("", 65, 0).play();
            Sound.restore_sound_state();
            if (!Sound.bgm_paused) {
                if (this.resumed) Sound.pause();
                else if (this.from_map) Sound.stop_BGM();
            }
            return base.close();
        }

        /// <summary>
        /// Drops the owner's callbacks and repeats close()'s music handling before the base
        /// dispose.
        /// </summary>
        public override void dispose() {
            open_cheatcodes = null;
            controls_changed = null;
            if (!Sound.bgm_paused) {
                if (this.resumed) Sound.pause();
                else if (this.from_map) Sound.stop_BGM();
            }
            base.dispose();
        }
    }
}
