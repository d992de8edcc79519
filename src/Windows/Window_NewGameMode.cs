/*
 * Runs the new-game popup, where the player types a name, picks one of four characters and
 * switches up to five optional modes on or off. Choices are written into the PlayerInfo being
 * edited. On OK, the window copies each extra player's character into GameLogic.players_choosen_pg
 * and raises start_new_game_pressed with that PlayerInfo. Each frame, update() matches the
 * character_select_dummy_window entries against the pressed character buttons and the marker
 * sprites, so that no two players hold the same character. When the DLC changed event fires, the
 * mod buttons are rebuilt and keyboard or gamepad focus goes back to the matching control.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PELRILOR.Windows
{
    public class Window_NewGameMode : Window_Pop_AddEdit<PlayerInfo>
    {

        /// <summary>
        /// Name text for the mode label. It is set in changing_description_mode and read only when
        /// create_mods builds a new namemod label.
        /// </summary>
        string namemod_string;
        Control_Label namechar;
        string descriptionmode_string = "";


        string descriptionchar_string = "";

        Control_Label descriptionchar;
        string namechar_string = "";

        /// <summary>
        /// The same object as current_feature. It is kept so clicked_OK can validate it and pass it
        /// to start_new_game_pressed.
        /// </summary>
        PlayerInfo playerinfo;

        Control_Label namemod;

        /// <summary>
        /// Top-left of the first character button in window coordinates, moved in by half the
        /// standard padding plus a few pixels. It is computed in make_controls_list and is public
        /// for other code to read.
        /// </summary>
        public Point character_select_top_xy;
        /// <summary>
        /// One marker sprite per multiplayer slot. Index 0 marks this window's own player. The
        /// other indexes follow the dummy window at the same index in update().
        /// </summary>
        public Sprite[] sprites_on_choosen_pg;

        Control_Button_WithIcon b_Nigel;
        Control_Button_WithIcon b_Mike;
        Control_Button_WithIcon b_Johnny;
        Control_Button_WithIcon b_Francis;

        /// <summary>
        /// Four extra-player slots, and any of them may be null. This class never fills them;
        /// dispose only clears them. Every cast in this file treats a non-null entry as a
        /// Window_NewGameMode_Dummy.
        /// </summary>
        public Window_Selectable[] character_select_dummy_window = new Window_Selectable[4];

        Control_TextboxLabel player_name_textboxlabel;


        Control_Button_WithIcon mod2;
        Control_Button_WithIcon mod1;
        Control_Button_WithIcon mod3;
        Control_Button_WithIcon mod4;
        Control_Button_WithIcon mod5;

        int y_mods;
        /// <summary>
        /// Indexed by actor id minus one, so index 0 holds the first character button and index 3
        /// the fourth.
        /// </summary>
        Control_Button_WithIcon[] character_button_array = new Control_Button_WithIcon[4];
        /// <summary>
        /// Not in numeric order: index 0 holds mod2 and index 1 holds mod1, then mod3 to mod5.
        /// changing_description_mode swaps ids 0 and 1 because of this order.
        /// </summary>
        Control_Button_WithIcon[] mod_button_array = new Control_Button_WithIcon[5];
        Control_Label mods_panel_label;
        Control_Panel mods_panel;
        /// <summary>
        /// When true, the next active update shows the returned-from-store popup and ends that
        /// frame early.
        /// </summary>
        bool open_shop_notice;
        int mods_panel_height;
        /// <summary>
        /// -1 means nothing is pending. clicked_character sets it when another player already owns
        /// the clicked character, and the next update presses that button again.
        /// </summary>
        int deselect_pg = -1;

        public Window_NewGameMode(PlayerInfo playerInfo)
        {
            // Runs before the controls are built, so a purchase refresh is requested before
            // create_mods reads DlcData.
            GamePlatformProxyBase.OnRefreshPurchases();

            this.close_on_accept = false;
            initialize(0, 0, 580, 532);
            back_opacity = 255;

            current_feature = playerInfo;

            // Every new game starts with all modes off. clicked_mode then switches single entries.
            for (int i = 0; i < playerInfo.active_mods.Length; i++)
            {
                playerInfo.active_mods[i] = false;
            }

            // The array must exist before the controls are built, because
            // create_sprites_on_choosen_pg walks its slots.
            sprites_on_choosen_pg = new Sprite[MultiplayerSettings.maxPlayers];
            setup(playerInfo);

            playerinfo = playerInfo;

            center();

            // Preselects the first character. This presses its button, shows marker 0 and fills
            // the description. clicked_character can move focus to the first mod button, so
            // UnSelect(0) then clears player 0's focus.
            clicked_character(1);
            Control.UnSelect(0);

            tab_pressed(false);


            // dispose removes this handler again, so a disposed window is never rebuilt.
            GamePlatformProxyBase.DlcChangedEvent += recreate_mods;

        }

        /// <summary>
        /// Rebuilds the mod buttons while keeping focus. It records the tab indexes on the path
        /// from the focused control up to the root, then walks down the same path in the new tree.
        /// For example, a focused mod button with tab 3, inside a panel with tab 7, inside the root
        /// gives the stack [root, 7, 3]. The root entry is popped first because the walk starts at
        /// frame. The walk then picks child 7 and then its child 3. A control without children
        /// keeps the current node.
        /// </summary>
        void recreate_mods()
        {
            Control last_selected = Control.selected_control(0);
            Stack<int> stack = new Stack<int>();
            while (last_selected != null)
            {
                stack.Push(last_selected.tab_index);
                last_selected = (Control)last_selected.parent;
            }
            // create_mods gives each mod button tab index i+1, so the same slot is found again
            // after the rebuild.
            create_mods();
            if (stack.Count > 0)
                stack.Pop();

            Control current = frame;
            while (stack.Count > 0)
            {
                int tab_index = stack.Pop();
                var sub_controls = current.sub_controls.ToArray();
                if (sub_controls.Length > 0)
                {
                    current = sub_controls.FirstOrDefault(x => x.tab_index == tab_index);
                }
            }

            // Focus is forced only if the walk moved below frame, that is, only if something was
            // focused before.
            if (current != frame)
            {
                Control.ForceSelect(0, current, true);
            }

            frame.Invalidate();
        }

        public override bool clicked_Annulla()
        {
            // Clears input state before the base cancel handling runs.
            InputManager.reset();
            return base.clicked_Annulla();
        }
        /// <summary>
        /// Makes or refreshes the per-player marker sprites. Each bitmap is created once, 24 by 24.
        /// Every call reattaches the viewport, sets z just above the window, hides the sprite and
        /// places it over the character button with the same index.
        /// </summary>
        void create_sprites_on_choosen_pg()
        {
            for (int i = 0; i < sprites_on_choosen_pg.Length; i++)
            {
                if (sprites_on_choosen_pg[i] == null)
                {
                    sprites_on_choosen_pg[i] = Sprite.Create();
                    sprites_on_choosen_pg[i].bitmap = new AdvancedBitmap(24, 24);
                }
                sprites_on_choosen_pg[i].viewport = viewport;

                AdvancedBitmap bitmap = (AdvancedBitmap)sprites_on_choosen_pg[i].bitmap;

                sprites_on_choosen_pg[i].visible = false;
                sprites_on_choosen_pg[i].oy = 0;
                sprites_on_choosen_pg[i].z = this.z + 1;
                place_sprite_on_button(i, sprites_on_choosen_pg[i]);
                // Draws the icon from command term 131 plus the slot index, with its text baseline
                // one font size above the bitmap bottom.
                bitmap.draw_text_ex(2, bitmap.height - (bitmap.font.size), string.Format(@"\I[{0}]", DataBase.system.terms.commands[131 + i].icon_index), bitmap.width - 2,24);

            }
        }

        /// <summary>
        /// The markers are separate sprites, so they must follow the window's viewport by hand.
        /// </summary>
        protected override void on_viewport_changed()
        {
            base.on_viewport_changed();
            refresh_sprites_on_choosen_pg();
        }
        /// <summary>
        /// Null checks are needed because this can run before the marker array or its sprites
        /// exist.
        /// </summary>
        void refresh_sprites_on_choosen_pg()
        {
            if(sprites_on_choosen_pg != null)
            {
                foreach (var spr in sprites_on_choosen_pg)
                {
                    if(spr != null)
                    {
                        spr.viewport = viewport;
                        spr.z = this.z + 1;
                    }
                }
            }
        }
        /// <summary>
        /// The setter keeps the markers one layer above the window whenever its z changes.
        /// </summary>
        public override int z
        {
            get
            {
                return base.z;
            }
            set
            {
                base.z = value;
                refresh_sprites_on_choosen_pg();
            }
        }
        /// <summary>
        /// Centres the sprite a little right of the button's middle and across its top edge.
        /// Window, panel and button offsets are added to get screen coordinates. For example,
        /// window x 100, panel x 10, button x 20, width 90 and sprite width 24 give 100+10+20+45-8
        /// = 167. The y value is the sum of the offsets minus 12, so half the sprite sits above the
        /// button.
        /// </summary>
        void place_sprite_on_button(int index, Sprite sprite)
        {

            sprite.x = this.x + ((Control_Panel)character_button_array[index].parent).x + character_button_array[index].x + character_button_array[index].width / 2 - sprite.width / 3;
            sprite.y = this.y + character_button_array[index].y + ((Control_Panel)character_button_array[index].parent).y - sprite.height / 2;
        }
        /// <summary>
        /// Lays out three stacked panels for name, character and modes, each with a centred title
        /// label. The free height above the OK button is split into equal gaps.
        /// </summary>
        protected override void make_controls_list(object ext)
        {
            base.make_controls_list(ext);

            int buttons_width = 90;

            // The height of one control row, used throughout the layout.
            int line_height_for_controls = line_height + lx;

            //split the window into 3 sections: player name, select character, select mode
            //each with a label

            int name_sum_heights = line_height_for_controls + 32; // enlarge the panel for the name to show the text making it taller than vocab tall

            // Two text rows, the 90-pixel button row, two description lines and 12 pixels of
            // margin.
            int character_sum_heights = line_height_for_controls + line_height_for_controls + buttons_width + line_height+line_height + 12;

            mods_panel_height = 150;

            // Example: with line_height 24 and lx 4, the row height is 28. The name panel is then
            // 60, the character panel 56+90+48+12 = 206 and the mods panel 150, 416 in total. If
            // ok_button.y is 480, each gap is 64/4 = 16.
            int separation_distance = (ok_button.y - (name_sum_heights + character_sum_heights + mods_panel_height)) / 4; // the 4 just to consider the empty space between buttons and top and bottom

            string name_1 = Vocab.get("player_name");
            var size = measure_text_ex(name_1, 24);
            // A label is the text width plus 8, capped at the window width minus 12. It is then
            // centred.
            var label_name_width = Math.Min(this.width - 12, size.max_x + 8);
            var label_x = this.x + (this.width - label_name_width) / 2;
            var name_label = new Control_Label(name_1)
            {
                height = 26,
                width = label_name_width,
                x = label_x,
                font_size = 24
            };

            int y = separation_distance;


            var name_panel = new Control_Panel(null, new Rect(10, y, this.width - 35, name_sum_heights));

            add_control(name_panel, int.MinValue);
            // The getter and setter lambdas bind the text box straight to
            // current_feature.list_name. Length is capped by max_playername_length, and the
            // placeholder comes from the insert_name_newgame vocab entry.
            player_name_textboxlabel = new Control_TextboxLabel(
                 null,
                () => { return current_feature.list_name; },
                (string o) => { current_feature.list_name = o; },
                true,
                false,
                1,
                ApplicationSettings.max_playername_length, 
                (string)DataBase.system.terms.vocab["insert_name_newgame"].name)
            {
                y = name_label.y + 22,
                width = 400,
                active = true,
                selectable = true,
                height = line_height + lx,
                
            };
            // Leaving or entering the box validates the name. The virtual keyboard hides the
            // extra-player windows while it is open.
            player_name_textboxlabel.textbox.selected_changed += Textbox_selected_changed;
            player_name_textboxlabel.textbox.virtual_keyboard_shown += Textbox_virtual_keyboard_shown;
            player_name_textboxlabel.textbox.virtual_keyboard_dismissed += Textbox_virtual_keyboard_dismissed;
            // Centred horizontally. With a window width of 580 and a box width of 400, x becomes
            // 90.
            player_name_textboxlabel.x = this.width /2 - player_name_textboxlabel.width / 2;

            add_control(name_label, int.MinValue);
            name_panel.add_child(player_name_textboxlabel);



            string character_1 = Vocab.get("choose_character");
            size = measure_text_ex(character_1, 24);
            label_name_width = Math.Min(this.width - 12, size.max_x + 8);
            label_x = this.x + (this.width - label_name_width) / 2;

            // The title label sits 10 pixels above its panel's top, so it overlaps the panel's
            // border.
            y = name_panel.bottom + separation_distance; 
            var character_label = new Control_Label(character_1)
            {
                y = y - 10,
                height = 24,
                width = label_name_width,
                font_size = 24,
                x = label_x,
            };

            Control_Panel character_panel = new Control_Panel(null, new Rect(10, y, this.width - 35, character_sum_heights));

            add_control(character_panel, int.MinValue);
            add_control(character_label, int.MinValue);

            // Sets the window's own y to 16. namechar then copies that value as its y inside the
            // panel.
            this.y = 16;

            namechar = new Control_Label(namechar_string)
            {
                font_size = 20,
                y = this.y,
                height = line_height_for_controls,
                padding = 1,
            };
            character_panel.add_child(namechar);

            PELRILOR.Base.Color color_for_selection = get_ui_color(2);
            b_Nigel = new Control_Button_WithIcon(@"_tx_Actor1B", @"_tx_Actor1",
                () => clicked_character(1))
            {
                y = namechar.y + line_height_for_controls,
                height = buttons_width,
                active = true,
                selectable = true,
                preview_selected = true,
            };

            b_Nigel.width = buttons_width;
            // Five equal gaps around four 90-pixel buttons, which gives button i the x value
            // gap*(i+1) + 90*i. Example: contents_width 548 gives (548-12-360)/5 = 35.
            int separation_spacing = (contents_width - 12 - (b_Nigel.width * 4)) / 5;
            b_Nigel.x = separation_spacing;
            // The cursor rectangle starts half a gap left of the button and is moved into window
            // space by adding the panel offsets. This first rectangle is one gap wider than the
            // other three.
            b_Nigel.cursor_destination_rect = new Rect(b_Nigel.x - separation_spacing / 2 + character_panel.x, b_Nigel.y + character_panel.y, b_Nigel.width + separation_spacing + separation_spacing, b_Nigel.height);


            b_Mike = new Control_Button_WithIcon(@"_tx_Actor2B", @"_tx_Actor2",
                () => clicked_character(2))
            {
                x = (separation_spacing * 2) + b_Nigel.width,
                height = buttons_width,
                y = namechar.y + line_height_for_controls,
                width = buttons_width,
                active = true,
                selectable = true,
                preview_selected = true,
            };
            b_Mike.width = buttons_width;

            b_Mike.cursor_destination_rect = new Rect(b_Mike.x - separation_spacing / 2 + character_panel.x, b_Mike.y + character_panel.y, b_Mike.width + separation_spacing,
                b_Mike.height);

            b_Johnny = new Control_Button_WithIcon(@"_tx_Actor3B", @"_tx_Actor3",
                () => clicked_character(3))
            {
                x = (separation_spacing * 3) + (b_Nigel.width * 2),
                height = buttons_width,
                y = namechar.y + line_height_for_controls,
                width = buttons_width,
                active = true,
                selectable = true,
                preview_selected = true,
            };

            b_Johnny.width = buttons_width;
            b_Johnny.cursor_destination_rect = new Rect(b_Johnny.x - separation_spacing / 2 + character_panel.x, b_Johnny.y + character_panel.y, b_Johnny.width + separation_spacing,
                b_Johnny.height);

            b_Francis = new Control_Button_WithIcon(@"_tx_Actor4B", @"_tx_Actor4",
                () => clicked_character(4))
            {
                x = (separation_spacing * 4) + (b_Nigel.width * 3),
                height = buttons_width,
                y = namechar.y + line_height_for_controls,
                width = buttons_width,
                active = true,
                selectable = true,
                preview_selected = true,
            };

            b_Francis.width = buttons_width;
            b_Francis.cursor_destination_rect = new Rect(b_Francis.x - separation_spacing / 2 + character_panel.x, b_Francis.y + character_panel.y, b_Francis.width + separation_spacing,
                b_Francis.height);

            // Focusing a character button previews that character's description without choosing
            // the character.
            b_Nigel.selected_changed += b_Nigel_selected_changed;
            b_Mike.selected_changed += b_Mike_selected_changed;
            b_Johnny.selected_changed += b_Johnny_selected_changed;
            b_Francis.selected_changed += b_Francis_selected_changed;

            character_button_array[0] = b_Nigel;
            character_button_array[1] = b_Mike;
            character_button_array[2] = b_Johnny;
            character_button_array[3] = b_Francis;

            // The pressed colour comes from UI colour 2, converted to the XNA colour type.
            foreach (Control_Button_WithIcon control in character_button_array)
            {
                control.color_down = (Microsoft.Xna.Framework.Color)color_for_selection;
            }


            character_panel.add_child(b_Nigel);
            character_panel.add_child(b_Mike);
            character_panel.add_child(b_Johnny);
            character_panel.add_child(b_Francis);

            character_select_top_xy = new Point(b_Nigel.x + character_panel.x + standard_padding / 2 + 4, b_Nigel.y + character_panel.y + standard_padding / 2 + 2);

            // Placed under the button row, with room for two control rows and one text line of
            // wrapped description.
            descriptionchar = new Control_Label("")
            {
                allow_formatting = true,
                font_size = 20,
                y = b_Francis.y + b_Francis.height + lx,
                height = line_height_for_controls*2+line_height,
                padding = 1,
            };
            character_panel.add_child(descriptionchar);


            // Stored so that later rebuilds through create_mods place the mods panel in the same
            // spot.
            y_mods = character_panel.bottom + separation_distance;

            create_mods();

            create_sprites_on_choosen_pg();

            // Puts OK and Cancel after the last added control in tab order.
            ok_button.tab_index = last_added_control.tab_index + 1;
            cancel_button.tab_index = last_added_control.tab_index + 2;
        }

        protected override int big_buttons_height { get { return 32; } }

        /// <summary>
        /// Builds the five mode buttons. The first call creates the panel and its label. Later
        /// calls clear the panel and refill it. Each DLC slot gets one of three buttons. If the DLC
        /// is visible and installed, the button switches the mode through clicked_mode. If it is
        /// visible but not installed, a locked button opens the store prompt. If it is not visible,
        /// a Not-Released placeholder is used.
        /// </summary>
        void create_mods()
        {
            int y = this.y_mods;

            var modd2_width = 96;

            if (mods_panel == null)
            {
                var mods_text = Vocab.get("add_mod");
                var size = measure_text_ex(mods_text, 24);
                var mods_panel_label_width = Math.Min(this.width - 12, size.max_x + 8);
                var mods_panel_label_x = this.x + (this.width - mods_panel_label_width) / 2;

                mods_panel_label = new Control_Label(mods_text)
                {
                    y = y - 10,
                    height = 24,
                    width = mods_panel_label_width,
                    font_size = 24,
                    x = mods_panel_label_x,
                };

                mods_panel = new Control_Panel(null, new Rect(10, y, this.width - 35, mods_panel_height));

                add_control(mods_panel, int.MinValue);
                add_control(mods_panel_label, int.MinValue);
            }
            else
            {
                mods_panel.clear();
            }

            // Built from namemod_string, so after a rebuild the label shows the last name set by
            // changing_description_mode.
            namemod = new Control_Label(namemod_string)
            {
                font_size = 20,
                y = 14,
                height = line_height + lx,
                padding = 1,
            };
            mods_panel.add_child(namemod);

            // This flag is always true, so every visible DLC that is not installed gets the locked
            // store button.
            bool showDLC1_and_DLC2AndDLC3AndDLC4 = true;
            DlcData dlc_data;

            dlc_data = DlcData.data[DLC.fDLC1_Unbreakable];
            if (dlc_data.visible)
            {
                if (dlc_data.installed_locally)
                {
                    mod2 = new Control_Button_WithIcon(@"MOD2_off_tx_", @"MOD2_tx_",
                        () => clicked_mode(2)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }

                else if (showDLC1_and_DLC2AndDLC3AndDLC4)
                {
                    mod2 = new Control_Button_WithIcon(@"MOD2_locked_tx_", @"MOD2_locked_tx_",
                        () => check_store(2, DLC.fDLC1_Unbreakable)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }
            }

            // The mod fields are never reset between rebuilds. The placeholder is made only when
            // no button was ever assigned to that slot.
            if (mod2 == null)
            {
                mod2 = new Control_Button_WithIcon(@"Not-Released") { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
            }

            dlc_data = DlcData.data[DLC.DLC1_Survival];
            if (dlc_data.visible)
            {
                if (dlc_data.installed_locally)
                {
                    mod1 = new Control_Button_WithIcon(@"MOD1_off_tx_", @"MOD1_tx_",
                        () => clicked_mode(1)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }

                else if (showDLC1_and_DLC2AndDLC3AndDLC4)
                {
                    mod1 = new Control_Button_WithIcon(@"MOD1_locked_tx_", @"MOD1_locked_tx_",
                        () => check_store(1, DLC.DLC1_Survival)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }
            }

            if (mod1 == null)
            {
                mod1 = new Control_Button_WithIcon(@"Not-Released") { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
            }

            dlc_data = DlcData.data[DLC.fDLC2_IronMode];
            if (dlc_data.visible)
            {
                if (dlc_data.installed_locally)
                {
                    mod3 = new Control_Button_WithIcon(@"MOD3_off_tx_", @"MOD3_tx_",
                        () => clicked_mode(3)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }

                else if (showDLC1_and_DLC2AndDLC3AndDLC4)
                {
                    mod3 = new Control_Button_WithIcon(@"MOD3_locked_tx_", @"MOD3_locked_tx_",
                        () => check_store(3, DLC.fDLC2_IronMode)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }
            }

            if (mod3 == null)
            {
                mod3 = new Control_Button_WithIcon(@"Not-Released") { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
            }

            dlc_data = DlcData.data[DLC.fDLC3_RandomWorld];
            if (dlc_data.visible)
            {
                if (dlc_data.installed_locally)
                {
                    mod4 = new Control_Button_WithIcon(@"MOD4_off_tx_", @"MOD4_tx_",
                        () => clicked_mode(4)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }

                else if (showDLC1_and_DLC2AndDLC3AndDLC4)
                {
                    mod4 = new Control_Button_WithIcon(@"MOD4_locked_tx_", @"MOD4_locked_tx_",
                        () => check_store(4, DLC.fDLC3_RandomWorld)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }
            }

            if (mod4 == null)
            {
                mod4 = new Control_Button_WithIcon(@"Not-Released") { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
            }

            dlc_data = DlcData.data[DLC.fDLC4_ClassicMode];
            if (dlc_data.visible)
            {
                if (dlc_data.installed_locally)
                {
                    mod5 = new Control_Button_WithIcon(@"MOD5_off_tx_", @"MOD5_tx_",
                        () => clicked_mode(5)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }

                else if (showDLC1_and_DLC2AndDLC3AndDLC4)
                {
                    mod5 = new Control_Button_WithIcon(@"MOD5_locked_tx_", @"MOD5_locked_tx_",
                        () => check_store(5, DLC.fDLC4_ClassicMode)) { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
                }
            }

            if (mod5 == null)
            {
                mod5 = new Control_Button_WithIcon(@"Not-Released") { selectable = active = true, fixed_size = true, height = modd2_width, width = modd2_width, };
            }


            mod2.selected_changed += mod2_selected_changed;

            mod1.selected_changed += mod1_selected_changed;

            mod3.selected_changed += mod3_selected_changed;

            mod4.selected_changed += mod4_selected_changed;

            mod5.selected_changed += mod5_selected_changed;

            mod_button_array[0] = mod2;
            mod_button_array[1] = mod1;
            mod_button_array[2] = mod3;
            mod_button_array[3] = mod4;
            mod_button_array[4] = mod5;

            // Lays the five buttons out in a single row under the name label, each 96 pixels high.
            mods_panel.distribute_horizontal(1, mod_button_array, new Rect(0, namemod.bottom, mods_panel.width, 96));

            //cursor over

            int separation_spacing_mod = (contents_width / mod_button_array.Length) - 96;
            for (int i = 0; i < mod_button_array.Length; i++)
            {
                var individual_mod = mod_button_array[i];
                individual_mod.cursor_destination_rect = new Rect(individual_mod.x - separation_spacing_mod / 2 + mods_panel.x, individual_mod.y + mods_panel.y,
                    individual_mod.width + separation_spacing_mod, individual_mod.height);
                mods_panel.add_child(individual_mod);
                // Tab indexes 1 to 5 are the values recreate_mods uses to find the same button
                // again.
                mod_button_array[i].tab_index = i + 1;
            }
        }

        /// <summary>
        /// Runs on any focus change of the text box and writes the validated name back into the
        /// box.
        /// </summary>
        void Textbox_selected_changed(object sender, EventArgs e)
        {
            current_feature.validate_name();
            player_name_textboxlabel.textbox.text = current_feature.list_name;
        }

        void Textbox_virtual_keyboard_dismissed()
        {
            foreach (var window in character_select_dummy_window)
            {
                if (window != null)
                {
                    window.show();
                }
            }
        }
        void Textbox_virtual_keyboard_shown()
        {

            foreach (var window in character_select_dummy_window)
            {
                if (window != null)
                {
                    window.hide();
                }
            }
        }

        /// <summary>
        /// Shows a confirm popup for a locked mode. The mod name, DLC product name and platform
        /// name are placed into the prompt in colour 4, each followed by colour 0. As a side
        /// effect, it also sets descriptionmode_string to this mode's description.
        /// </summary>
        void check_store(int mod_id, DLC dlc_id)
        {
            descriptionmode_string = (string)DataBase.system.terms.commands[203 + mod_id - 1].name;
            string mod_name =(string)Vocab.terms[225 + mod_id - 1].name;
            string product_name = (string)DlcData.data[dlc_id].name;
            string platform_name = (string)DataBase.system.terms.platform[37].name;
            string temp = string.Format(Vocab.get("mod_check_store_prompt"), "\\C[4]" + mod_name + "\\C[0]", "\\C[4]" + product_name + "\\C[0]", "\\C[4]" + platform_name + "\\C[0]");
            // The store name's inner space becomes an asterisk so that the collapse of double
            // spaces and the wrapping cannot split it. The space is put back after wrapping.
            temp = temp.Replace("Nintendo eShop", "Nintendo*eShop");
            // Collapses runs of spaces until none are left. For example, three spaces become two
            // and then one.
            while (temp.Contains("  "))
            {
                temp = temp.Replace("  ", " ");
            }
            var wrapped = TextWrap(temp, 416);
            temp = string.Join("\n", wrapped);
            temp = temp.Replace("Nintendo*eShop", "Nintendo eShop");
            var s = measure_text_ex(temp, 24);
            // Sizes the popup to the text: width is the widest line plus 32, and height is 28 per
            // line plus 64. Three lines give a height of 148.
            var window_pop_confirm = new Window_Pop_Confirm(temp, s.max_x +32,(wrapped.Count*28)+64, true, true);
            window_pop_confirm.center();
            window_pop_confirm.ok_clicked += () =>
            {
                 // The synchronous store call is used when one exists. Otherwise the async call's
                 // task is kept, and update polls it.
                 if (GameServices.open_store_for_product != null)
                 {
                    GameServices.open_store_for_product(dlc_id);
                    setup_refresh_timer();
                 }

                 else if (GameServices.open_store_for_product_async != null)
                 {
                    openstore_task = GameServices.open_store_for_product_async(dlc_id);
                 }
            };

            window_pop_confirm.cancel_clicked += () =>
            {
            };
            show_popup(window_pop_confirm);
        }

        void setup_refresh_timer()
        {
        }
        /// <summary>
        /// With more than one input mapping, the background is keyed to this window's player index,
        /// otherwise to -1. It is reapplied only when the filename, recolour, player index or
        /// texture index differs from the cached value.
        /// </summary>
        public override void update_back_filename()
        {
            if (InputManager.player_to_input_index.Length > 1)
            {
                string new_back_filename = PELRILOR.Game.GameLogic.get_back_filename();
                if (this.back_filename != new_back_filename || back_recolor != GraphicSettings.ui_recolor || this.back_player_index != player_index || back_texture_index != GraphicSettings.ui_background)
                {
                    this.on_back_filename_changed(new_back_filename, player_index);
                }
            }

            else
            {
                string new_back_filename = PELRILOR.Game.GameLogic.get_back_filename();
                if (this.back_filename != new_back_filename || back_recolor != GraphicSettings.ui_recolor || this.back_player_index != -1 || back_texture_index != GraphicSettings.ui_background)
                {
                    this.on_back_filename_changed(new_back_filename, -1);
                }
            }
        }

        /// <summary>
        /// Shows a single-button information popup with platform term 38, wrapped at 416 pixels and
        /// sized the same way as the store prompt.
        /// </summary>
        void on_returned_from_store()
        {
            var text = DataBase.system.terms.platform[38].name.localization;
            var wrapped = TextWrap(text, 416);
            text = string.Join("\n", wrapped);
            var s = measure_text_ex(text, 24);
            var window_pop_confirm = new Window_Pop_Confirm(text, s.max_x + 32, (wrapped.Count * 28) + 64, true, false);
            window_pop_confirm.center();
            show_popup(window_pop_confirm);
        }


        /// <summary>
        /// Raised by clicked_OK with the edited PlayerInfo after the name is validated.
        /// </summary>
        public event Action<PlayerInfo> start_new_game_pressed;

        public override void dispose()
        {
            // Unsubscribes first, so a DLC change during or after teardown cannot rebuild controls
            // on a disposed window.
            GamePlatformProxyBase.DlcChangedEvent -= recreate_mods;


            base.dispose();

            // Null-conditional calls allow empty slots. Clearing each slot stops a second dispose
            // from touching the same objects again.
            for (int i = 0; i < character_select_dummy_window.Length; i++)
            {
                character_select_dummy_window[i]?.dispose();
                character_select_dummy_window[i] = null;
            }

            if (sprites_on_choosen_pg != null)
            {
                for (int i = 0; i < sprites_on_choosen_pg.Length; i++)
                {
                    sprites_on_choosen_pg[i]?.dispose();
                    sprites_on_choosen_pg[i] = null;
                }
            }
        }

        /// <summary>
        /// Copies each extra player's chosen character index into GameLogic.players_choosen_pg.
        /// Empty slots leave their entry unchanged. Returns true whatever the base call returns.
        /// </summary>
        public override bool clicked_OK()
        {
            for (int i = 0; i < 4; i++)
            {
                if (character_select_dummy_window[i] is Window_NewGameMode_Dummy player_true)
                {
                    GameLogic.players_choosen_pg[i] = player_true.selected_pg;
                }
            }

            this.playerinfo.validate_name();
            base.clicked_OK();

            if (start_new_game_pressed != null)
            {
                start_new_game_pressed(playerinfo);
            }

            return true;
        }

        /// <summary>
        /// Maps a mode id to a mod_button_array index. 1 maps to 0, 0 maps to 1, and any other id
        /// maps to id minus one, so id 3 checks index 2, which holds mod3. A disabled button shows
        /// the coming-soon texts. Otherwise the text comes from vocab term 225 and command 203,
        /// each offset by id minus one.
        /// </summary>
        public void changing_description_mode(int i)
        {
            int id_transform = i - 1;
            if (i == 1)
            {
                id_transform = 0;
            }

            else if (i == 0)
            {
                id_transform = 1;
            }
            if (mod_button_array[id_transform].disabled)
            {
                namemod_string = (string)Vocab.terms["mod_coming_soon_name"].name;
                descriptionmode_string = (string)DataBase.system.terms.commands["mod_coming_soon_desc"].name;
            }

            else
            {
                namemod_string = (string)Vocab.terms[225 + i - 1].name;
                descriptionmode_string = (string)DataBase.system.terms.commands[203 + i - 1].name;
            }

            // The label shows the description text. namemod_string is only used when create_mods
            // builds a new label.
            namemod.text = descriptionmode_string;
        }

        /// <summary>
        /// Mode handlers act only when their button gains focus, not when it loses focus.
        /// </summary>
        void mod5_selected_changed(object sender, EventArgs e)
        {
            if ((sender as Control).selected)
            {
                changing_description_mode(5);
            }
        }

        void mod4_selected_changed(object sender, EventArgs e)
        {
            if ((sender as Control).selected)
            {
                changing_description_mode(4);
            }
        }

        void mod3_selected_changed(object sender, EventArgs e)
        {
            if ((sender as Control).selected)
            {
                changing_description_mode(3);
            }
        }

        void mod2_selected_changed(object sender, EventArgs e)
        {
            if ((sender as Control).selected)
            {
                changing_description_mode(2);
            }
        }

        void mod1_selected_changed(object sender, EventArgs e)
        {
            if ((sender as Control).selected)
            {
                changing_description_mode(1);
            }
        }
        /// <summary>
        /// Non-null while an async store visit is pending. It is set in check_store and cleared in
        /// update.
        /// </summary>
        Task<bool> openstore_task;

        public override void update()
        {

            // Once the platform stops waiting on the store, the pending task is dropped. If a
            // purchase was reported, setup_refresh_timer is also called.
            if(openstore_task != null && !GamePlatformProxyBase.waiting_for_store_to_close)
            {
                if (GamePlatformProxyBase.store_purchased_result == true)
                { 
                    setup_refresh_timer();
                    openstore_task = null;
                }

                else
                {
                    openstore_task = null;
                }
            }

            // An inactive window, for example one under a popup, skips all selection
            // reconciliation.
            if (active == false)
            {
                base.update();
                return;
            }

            // Shows the notice and skips the rest of this frame, including base.update.
            if (open_shop_notice == true)
            {
                on_returned_from_store();
                open_shop_notice = false;
                return;
            }
            // Presses again the button that clicked_character refused because another player holds
            // that character.
            if (deselect_pg != -1)
            {
                character_button_array[deselect_pg].is_pressed = true;
                deselect_pg = -1;
            }
            for (int i = 0; i < character_select_dummy_window.Length; i++)
            {

                Window_Selectable window = character_select_dummy_window[i];
                if(window != null)
                {
               
                Window_NewGameMode_Dummy player_true;
                player_true = this.character_select_dummy_window[i] as Window_NewGameMode_Dummy;



                    if (player_true.selected_player_changed)
                    {
                        // Checks whether another extra player's cursor still rests on the button
                        // this player's cursor just left. If so, that button's highlight must
                        // stay.
                        bool exists_before = player_true.selected_pre != -1 && Array.Find(character_select_dummy_window, x => x != null && ((Window_NewGameMode_Dummy)x).selected_index == player_true.selected_pre) != null;

                        if (player_true.selected_pre == 0)
                        {

                            if(!exists_before)
                                b_Nigel.override_selected = false;
                        }

                        else if (player_true.selected_pre == 1)
                        {
                            if (!exists_before)
                                b_Mike.override_selected = false;
                        }


                        else if (player_true.selected_pre == 2)
                        {
                            if (!exists_before)
                                b_Johnny.override_selected = false;
                        }

                        else if (player_true.selected_pre == 3)
                        {
                            if (!exists_before)
                                b_Francis.override_selected = false;
                        }


                        // Highlights the button under this player's new cursor position. Indexes
                        // outside 0 to 3 change nothing.
                        if (player_true.selected_index == 0)
                        {
                            b_Nigel.override_selected = true;
                        }

                        else if (player_true.selected_index == 1)
                        {
                            b_Mike.override_selected = true;
                        }

                        else if (player_true.selected_index == 2)
                        {
                            b_Johnny.override_selected = true;
                        }

                        else if (player_true.selected_index == 3)
                        {
                            b_Francis.override_selected = true;
                        }

                        player_true.selected_player_changed = false;
                    }


                    // This player gave up the character: unpress its button, hide this slot's
                    // marker and clear the pending flags.
                    if (player_true.deselect_pg == true)
                    {
                        character_button_array[player_true.selected_pg].is_pressed = false;
                        character_button_array[player_true.selected_pg].Invalidate();
                        sprites_on_choosen_pg[i].visible = false;
                        player_true.selected_pg = -1;
                        player_true.changed_pg = false;
                        player_true.deselect_pg = false;
                    }

                    else

                    if (player_true.changed_pg == true)
                    {
                        // player_selected is 1-based while selected_pg is 0-based. For example,
                        // player_selected 2 and selected_pg 1 clash. A clash puts the old choice
                        // back, plays the buzzer and returns, which skips base.update and the
                        // remaining slots for this frame.
                        if (this.current_feature.player_selected == player_true.selected_pg + 1)
                        {
                            player_true.selected_pg = player_true.old_selected_pg;
                            player_true.changed_pg = false;
                            Sound.play_buzzer();
                            return;
                        }
                        foreach (var window2 in character_select_dummy_window)
                        {
                            if (window2 != null && window2 != window && ((Window_NewGameMode_Dummy)window2).selected_pg == player_true.selected_pg)
                            {
                                player_true.selected_pg = player_true.old_selected_pg;
                                player_true.changed_pg = false;
                                Sound.play_buzzer();
                                return;
                            }
                        }


                        // The choice is accepted: press the button, remember it as the fallback
                        // and move this slot's marker onto it.
                        character_button_array[player_true.selected_pg].is_pressed = true;
                        player_true.old_selected_pg = player_true.selected_pg;
                        sprites_on_choosen_pg[i].visible = true;
                        place_sprite_on_button(player_true.selected_pg, sprites_on_choosen_pg[i]);


                        Sound.play_ok();
                        player_true.changed_pg = false;

                        // Releases the button this player held before, now that nobody owns it.
                        int old_pg_clicked_to_deselect = find_old_pg_clicked_to_deselect();
                        if (old_pg_clicked_to_deselect != -1)
                        {
                            character_button_array[old_pg_clicked_to_deselect].is_pressed = false;

                        }

                    }
                }
            }

            base.update();
        }

        /// <summary>
        /// Returns the first character index, from 0 to 3, whose button is pressed but which
        /// neither an extra player nor this window's player holds. Returns -1 if there is none.
        /// Example: buttons 0 and 3 are pressed, player_selected is 4 and no extra player holds 0,
        /// so the result is 0.
        /// </summary>
        int find_old_pg_clicked_to_deselect()
        {
            int old_pg_clicked_to_deselect = -1;
            bool existing_pg = false;
            for (int i = 0; i < 4; i++)
            {
                existing_pg = false;
                if (character_button_array[i].is_pressed)
                {
                    foreach(var window2 in character_select_dummy_window)
                    {
                        if (window2 != null && ((Window_NewGameMode_Dummy)window2).selected_pg == i)
                        {
                            existing_pg = true;
                        }
                    }

                    if(current_feature.player_selected - 1 == i)
                    {
                        existing_pg = true;

                    }

                    if(existing_pg == false)
                    {
                        old_pg_clicked_to_deselect = i;
                        break;
                    }
                }
            }
            return old_pg_clicked_to_deselect;
        }

        /// <summary>
        /// Fills the name and description labels for actor i. Callers pass ids 1 to 4.
        /// </summary>
        void changing_description_character(int i)
        {
            namechar_string = (string)DataBase.actors[i].name;
            namechar.text = namechar_string;

            descriptionchar_string = (string)DataBase.actors[i].description;
            // The font size is set to the label's size so that escape conversion and wrapping
            // measure text as the label will draw it. reset_font_settings then restores the font.
            this.contents.font.size = descriptionchar.font_size;
            var new_desc = convert_escape_characters(descriptionchar_string);
            var wraped_text = TextWrap(new_desc, ((Control_Panel)descriptionchar.parent).width_with_spacing-50);
            reset_font_settings();
            string final_text = string.Join("\n", wraped_text);

            descriptionchar.text = final_text;
        }

        /// <summary>
        /// Focusing a character button previews that character's description.
        /// </summary>
        void b_Nigel_selected_changed(object sender, EventArgs e)
        {
            Control_Button_WithIcon control = sender as Control_Button_WithIcon;

            if (control.selected)
            {
                changing_description_character(1);
            }
        }

        void b_Mike_selected_changed(object sender, EventArgs e)
        {
            Control_Button_WithIcon control = sender as Control_Button_WithIcon;

            if (control.selected)
            {
                changing_description_character(2);
            }
        }

        void b_Johnny_selected_changed(object sender, EventArgs e)
        {
            Control_Button_WithIcon control = sender as Control_Button_WithIcon;

            if (control.selected)
            {
                changing_description_character(3);
            }
        }

        void b_Francis_selected_changed(object sender, EventArgs e)
        {
            Control_Button_WithIcon control = sender as Control_Button_WithIcon;

            if (control.selected)
            {
                changing_description_character(4);
            }
        }
        /// <summary>
        /// Makes actor_id, from 1 to 4, this window's character. If an extra player already holds
        /// it, the buzzer plays and the button is queued to be pressed again on the next update,
        /// and player_selected is left unchanged.
        /// </summary>
        void clicked_character(int actor_id)
        {
            foreach (Window_Selectable window in character_select_dummy_window)
            {
                if(window != null)
                {
                    if(((Window_NewGameMode_Dummy)window).selected_pg == actor_id-1)
                    {
                        Sound.play_buzzer();
                        deselect_pg = actor_id - 1;
                        return;
                    }
                }
            }

            // Set before the orphan search so that find_old_pg_clicked_to_deselect treats the new
            // character as held and returns the previous one.
            this.current_feature.player_selected = actor_id;

            
       
            int old_pg_clicked_to_deselect = find_old_pg_clicked_to_deselect();
            if(old_pg_clicked_to_deselect != -1)
            {
                character_button_array[old_pg_clicked_to_deselect].is_pressed = false;
                character_button_array[old_pg_clicked_to_deselect].Invalidate();
            }

            character_button_array[actor_id - 1].is_pressed = true;

            

            sprites_on_choosen_pg[0].visible = true;
            place_sprite_on_button(actor_id-1, sprites_on_choosen_pg[0]);
            character_button_array[actor_id - 1].Invalidate();
            changing_description_character(actor_id);
            Sound.play_ok();

            // For gamepad or keyboard players who are not using the hybrid virtual pad, focus
            // moves to the first mod button so the next step is choosing modes.
            if (InputManager.player_to_input_mode[0] != InputMode.VirtualGamepad_Hybrid
            && (InputManager.favoriteInput[0] == InputMode.Gamepad
            || InputManager.favoriteInput[0] == InputMode.Keyboard))
            {
                Control.ForceSelect(0, this.mod_button_array[0], true);
            }
        }

        /// <summary>
        /// Shows the mode's description and switches active_mods[id-1]. Ids 1 to 5 map to entries 0
        /// to 4.
        /// </summary>
        void clicked_mode(int id)
        {
            Sound.play_ok();
            changing_description_mode(id);
            
            if(current_feature.active_mods[id-1] == false)
            {
                current_feature.active_mods[id - 1] = true;
            }

            else
            {
                current_feature.active_mods[id - 1] = false;
            }
        }
    }
}
