/*
 * Lays out a description of one enemy as panels of labels and icons stacked from top to bottom.
 * set_reference_enemy stores the enemy as ext and invalidates the window. make_controls_list casts
 * ext to Rpg.Enemy and adds a header with name, experience and image (only when there are at most
 * two players), a stats grid, drops, powers, immunities and resistances. Enemies with no recorded
 * kills show "???" placeholders unless debug is set. A running tab_index gives each selectable
 * icon the next tab position, and offset_y places each panel 12 pixels below the one before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Windows
{
    public class Window_Enemies_Description : Window_DB_Base
	{
		/// <summary>
		/// Holds at most one ingredient, set by view_selected_ingredient_preview.
		/// </summary>
		List<Game_BaseItem> selection_ingredient_preview = new List<Game_BaseItem>();

    
        /// <summary>
        /// Attached by create_control to each stats icon it builds.
        /// </summary>
        EventHandler<EventClickArgs> on_control_clicked;
        EventHandler on_control_selected;

		public string category_string_desc = "";

		/// <summary>
		/// make_controls_list adds nothing while ext is null, and ext stays null until
		/// set_reference_enemy runs.
		/// </summary>
		public Window_Enemies_Description(int player_index, int x, int y, int width, int height)
			
		{
			this.player_index = player_index;
			set_multiplayer_opacity();
			initialize(x, y, width, height);
			refresh();
		}

		public override void dispose()
		{
			base.dispose();
		}

		protected override void make_controls_list(object ext)
		{
			if (ext == null)
            {
				return;
            }

            Rpg.Enemy reference_ext = ext as Rpg.Enemy;

			// An enemy counts as discovered once its entry in enemies_killed is above zero. With
			// debug set, every enemy counts as discovered.
			bool discovered = true;
			if (!debug && GameLogic.world.enemies_killed[reference_ext.id] <= 0)
            {
				discovered = false;
            }
            
			// This layout uses a fixed row height of 24 pixels throughout.
			int line_height = 24;			
            string description_string = "";
			// The description is wrapped at font size 18, the size its labels use further down,
			// and the font is reset afterwards.
			contents.font.size = 18;
            string description_string_new = convert_escape_characters(description_string);
            List<string> discription_lines = TextWrap(description_string_new, contents_width);
			reset_font_settings();

            // offset1 is the running y inside the current panel. another_offset is both the image
            // size and part of the header height. tab_index starts at 10 and goes up by one for
            // each selectable icon.
            int icon_size = 24;
			int icon_inner_size = 24;
            int offset1 = 6;
            int another_offset = 48;
            int tab_index = 10;
            int offset_y;

            // The header panel exists only with two or fewer players. Otherwise the stats panel
            // starts at offset1, which is still 6.
            if (GameLogic.players.Length <= 2)
            {
                // Header height is the number of wrapped lines times 24, plus 6, plus 48 for the
                // image: two lines give 48 + 6 + 48 = 102.
                Control_Panel enemy_image_panel = new Control_Panel("",
                    new Rect(5, 5, (this.contents_width - 15), ((discription_lines.Count * line_height) + 6 + another_offset)));
                add_control(enemy_image_panel);
                string enemy_name = reference_ext.gameplay_name;
                if (!discovered)
                {
                    enemy_name = "???";
                }
                Control_Label name_label = new Control_Label(enemy_name,
                                                    (int)Control.AlignmentEnum.Center,
                                                    1.0f, 1.0f)
                {
                    width = contents_width,
                    y = offset1,
                    height = line_height,
                    padding = 1,
                    allow_formatting = true
                };
                enemy_image_panel.add_child(name_label);
                offset1 += line_height;

                string enemy_exp = reference_ext.exp.ToString();
                if (!discovered)
                {
                    enemy_exp = "???";
                }
                enemy_exp += " xp";
                // The experience label sits in the right half, 24 pixels past the panel's middle.
                // After the 24-pixel name row, offset1 is 30, so the label's y is 54.
                Control_Label exp_label = new Control_Label(enemy_exp,
                                                   (int)Control.AlignmentEnum.Center,
                                                   1.0f, 1.0f)
                {
                    width = contents_width - enemy_image_panel.width / 2 + 24,
                    y = offset1 + line_height,
                    height = line_height,
                    padding = 2,
                    allow_formatting = true,
                    x = enemy_image_panel.width / 2 + 24,
                    font_size = 20
                };
                enemy_image_panel.add_child(exp_label);

                // A local Game_Enemy built from the enemy id supplies the battle graphics for the
                // image.
                Game_Enemy enemy_obj = new Game_Enemy(player_index, 0, reference_ext.id);
                Game_EnemyBattleCharacter battle_enemy_graphics = new Game_EnemyBattleCharacter(enemy_obj, player_index);
                Control_Bitmap enemy_image_control = null;
                if (discovered)
                {
                    // The 48-pixel image is centred on the panel: its x is half the panel width
                    // minus 24.
                    enemy_image_control = new Control_Character(battle_enemy_graphics, false)
                    {
                        x = (enemy_image_panel.width / 2) - 24,
                        y = offset1,
                        width = another_offset,
                        height = another_offset
                    };
                }
                else
                {
                    enemy_image_control = new Control_Bitmap(GraphicCache.system("hidden_enemy"))
                    {
                        x = (enemy_image_panel.width / 2) - 24,
                        y = offset1,
                        width = 48,
                        height = 48
                    };
                }
                enemy_image_panel.add_child(enemy_image_control);
                // Description lines start below the image's height.
                offset1 += enemy_image_control.height;

                foreach (var x in discription_lines)
                {
                    Control_Label description_control = new Control_Label(x,
                                                    (int)Control.AlignmentEnum.Center,
                                                    1.0f, 1.0f)
                    {
                        width = width,
                        y = offset1,
                        height = line_height,
                        padding = 0,
                        allow_formatting = true,
                        font_size = 18
                    };
                    enemy_image_panel.add_child(description_control);
                    offset1 += line_height;
                }
                offset_y = enemy_image_panel.y + enemy_image_panel.height + 12;
            }
            else
            { 
                offset_y = offset1;
			}

            // The stats panel is three rows tall plus 40: 24 * 3 + 40 = 112 pixels.
            Control_Panel panel1 = new Control_Panel(null, new Rect(5, offset_y, this.contents_width - 15, line_height * 3 + 40));
			add_control(panel1);


			string title_string = Vocab.get("stats") + ":";
			Drawing.TextPos size2 = measure_text_ex(title_string, -1);
			// The title width is the measured text capped at 128 and centred over the panel. Its y
			// is half a row above the panel top, so the title sits across the border. Example:
			// panel x 5, width 285 and text 90 wide give x = 5 + 195 / 2 = 102.
			int width_title_centering = Math.Min(128, (size2.max_x));
			int title_horizontal_offset = panel1.x + (panel1.width - width_title_centering) / 2;
			Control_Label phantom_stats_title = new Control_Label(title_string,
																	(int)Control.AlignmentEnum.Left,
																	1.0f, 1.0f)
			{
				x = title_horizontal_offset,
				y = panel1.y - line_height / 2,
				width = width_title_centering,
				height = line_height,
				font_size = 20
			};
			add_control(phantom_stats_title);

            int tab_width7;

            int offset_x;
            if (discovered)
            {
                // Icons start 15 pixels down when there are more than two players, 10 otherwise.
                if (GameLogic.players.Length > 2)
                {
                    offset1 = 15;
                }
                else
                {
                    offset1 = 10;
                }

                // Four 24-pixel icon columns share the width with five equal gaps. With panel
                // width 285: (285 - 12 - 96) / 5 = 35, so the columns start at 35, 94, 153 and
                // 212.
                tab_width7 = (panel1.width - 12 - icon_size * 4) / (5);
                int vertical_step = 10 + icon_size;
                int[] ii_int7 = null;
                int[] second_row_params = null;
                // Both arrays list parameter indexes for the two rows. Classic mode uses a
                // different set and puts only three entries in the second row.
                if (GameLogic.IsClassicMode)
                {
                    ii_int7 = new int[] { 0, 2, 7, 6 };
                    second_row_params = new int[] { 3, 4, 5 };
                }
                else
                {
                    ii_int7 = new int[] { 0, 1, 6, 9 };
                    second_row_params = new int[] { 3, 2, 7, 10 };
                }

                int[] ii_state = new int[] { 0, 1, 2, 3 };

                int another_offset2 = 4;

                offset_x = tab_width7;
                int param_value = 0;
                foreach (int ii in ii_int7)
                {
                    // offset_x advances even when a negative id is skipped, so that column would
                    // stay empty.
                    if (ii >= 0)
                    {
                        param_value = reference_ext.@params[ii];
                        // positive_param_up_down gets the same value twice, so its delta is zero:
                        // the text is the plain number, or "-" for zero. Zero stats are passed as
                        // not enabled.
                        bool has_value = param_value != 0;
                        // In classic mode, parameter 7 keeps its own value but takes its icon and
                        // tag from term 25.
                        if(ii == 7 && GameLogic.IsClassicMode)
                        {
                            tab_index = create_control(offset1, icon_size + another_offset2, icon_inner_size + another_offset2, tab_index, panel1, offset_x,
                            positive_param_up_down(param_value, reference_ext.@params[ii], "{0}"), DataBase.system.terms.@params[25].icon_index, DataBase.system.terms.@params[25],
                            has_value);
                        }
                        else
                        {
                            tab_index = create_control(offset1, icon_size + another_offset2, icon_inner_size + another_offset2, tab_index, panel1, offset_x,
                            positive_param_up_down(param_value, reference_ext.@params[ii], "{0}"), DataBase.system.terms.@params[ii].icon_index, DataBase.system.terms.@params[ii],
                            has_value);
                        }
                    }
                    offset_x += tab_width7 + icon_size;
                }

                offset1 += vertical_step;

                offset_x = tab_width7;
                foreach (int ii in second_row_params)
                {
					if (ii >= 0)
					{
						param_value = reference_ext.@params[ii] ;
						bool has_value = param_value != 0;
						tab_index = create_control(offset1, icon_size + another_offset2, icon_inner_size + another_offset2, tab_index, panel1, offset_x,
						positive_param_up_down(param_value, reference_ext.@params[ii], "{0}"), DataBase.system.terms.@params[ii].icon_index, DataBase.system.terms.@params[ii],
						has_value);
					}
                    offset_x += tab_width7 + icon_size;
                }

                offset1 += vertical_step;

                offset_x = tab_width7;
				List<Rpg.BaseItem.Feature> damage_reductions = reference_ext.features.Where(x => x.code == FeatureCode.DAMAGE_REDUCTION).ToList();
				int expected_id = 0;
				int t;
                // Damage reduction features are arranged into four slots indexed by data_id 0 to
                // 3, with null in any slot that has no feature, and padding with null at the end.
                // Example: features with data_id 1 and 3 become [null, f1, null, f3]. A null is
                // inserted at 0, f1 matches at 1, a null is inserted at 2 and f3 matches at 3.
                for(t = 0; t < 4; t++)
                {
					if(damage_reductions.Count <= t)
					{
						damage_reductions.Add(null);
					}
					else if(damage_reductions[t].data_id != expected_id)
					{
						damage_reductions.Insert(t, null);
                        // After inserting a gap, the shifted entry is checked again against the
                        // next id on the following pass.
					}
					expected_id++;
				}
                foreach (int ii in ii_state)
                {
                    Control_IconValue lmh;
					
					// Each slot gets icon index 80 plus the slot number and term 18 plus the slot
					// number as its tag. An empty slot shows a disabled icon with no text.
					if(damage_reductions.Count != 0 && damage_reductions[ii] != null)
					{
						lmh = new Control_IconValue(80 + ii, damage_reductions[ii].value.ToString(), true, true, 0)
                        {
                            tag = DataBase.system.terms.@params[18 + ii]
                        };
                    }
					else
					{
						lmh = new Control_IconValue(80 + ii, "", false, true, 0)
                        {
                            tag = DataBase.system.terms.@params[18 + ii]
                        };
                    }
					
					lmh.x = offset_x;
					lmh.y = offset1;
					lmh.width = icon_size + another_offset2;
					// Adds the same 4-pixel padding used for the stats icons to the control's
					// default height.
					lmh.height = lmh.height + another_offset2;
					lmh.selectable = true;
					lmh.tab_index = tab_index;
					tab_index++;
					panel1.add_child(lmh);
                    offset_x += tab_width7 + icon_size;
                }
			}
			else
			{
                // For an undiscovered enemy, a single "???" label replaces the grid, centred
                // vertically: in the 112-pixel panel it sits 56 - 12 = 44 pixels below the top.
                int y2 = panel1.y + panel1.height / 2 - line_height / 2;
                Control_Label unknown_stats_label = new Control_Label("???",
													(int)Control.AlignmentEnum.Left,
													1.0f, 1.0f)
                {
                    x = title_horizontal_offset,
                    y = y2,
                    width = width_title_centering,
                    height = line_height,
                    padding = 1
                };
                add_control(unknown_stats_label);
			}

            List<int[]> all_drops = new List<int[]>();

            // make_drop_items yields [type, id] pairs. Sorting by type * 1000000 + id puts equal
            // pairs next to each other, so comparing each pair with the last one kept removes
            // duplicates. This order holds while ids stay below 1000000. Example: [1,5], [0,3],
            // [1,5] become [0,3], [1,5].
            int[][] all_drops2 = Game_Enemy.make_drop_items(player_index, null, reference_ext).OrderBy(x => x[0] * 1000000 + x[1]).ToArray();
            foreach(int[] td in all_drops2)
            {
                if(all_drops.Count == 0 || all_drops.Last()[1] != td[1] || all_drops.Last()[0] != td[0])
                {
                    all_drops.Add(td);
                }
            }
			// The drops section also appears for undiscovered enemies, so "???" shows whether or
			// not the enemy drops anything.
			if (all_drops.Count > 0 || !discovered)
			{
				offset1 = 14;
                Control_Panel drops_panel = new Control_Panel(null, new Rect(5, panel1.y + panel1.height + 12, this.contents_width - 15, icon_size + 12));
				add_control(drops_panel);

                string title_string2 = Vocab.get("drops") + ":";
				size2 = measure_text_ex(title_string2, -1);
				width_title_centering = Math.Min(128, (size2.max_x));
				title_horizontal_offset = drops_panel.x + (drops_panel.width - width_title_centering) / 2;
				Control_Label section_title = new Control_Label(title_string2,
																		(int)Control.AlignmentEnum.Left,
																		1.0f, 1.0f)
				{
					x = title_horizontal_offset,
					y = drops_panel.y - line_height / 2,
					width = width_title_centering,
					height = line_height,
					font_size = 20
				};
				add_control(section_title);

                if (discovered)
                {
                    // Gaps are spread evenly around the icons: width 285 with three drops gives
                    // (285 - 12 - 72) / 4 = 50, so the first icon starts at 56. A gap of zero or
                    // less, when the icons overflow, falls back to starting at 6.
                    int tab_width_drops = (drops_panel.width - 12 - all_drops.Count * icon_size) / (all_drops.Count + 1);
                    if (tab_width_drops > 0)
                    {
                        offset_x = tab_width_drops + 6;
                    }
                    else
                    {
                        offset_x = 6;
                    }

                    foreach (var y in all_drops)
                    {
                        int i = y[1];

                        Game_BaseItem drop_item = null;
                        // Types other than item, armor and weapon leave drop_item null. Null and
                        // nil results are skipped without advancing x.
                        switch ((Enemy.Drop_item.Type)y[0])
                        {
                            case Enemy.Drop_item.Type.Item:
                                drop_item = GameLogic.implementItem(i);
                                break;

                            case Enemy.Drop_item.Type.Armor:
                                drop_item = GameLogic.implementPreconfArmor(i);
                                break;

                            case Enemy.Drop_item.Type.Weapon:
                                drop_item = GameLogic.implementPreconfWeapon(i);
                                break;
                        }

                        if (drop_item != null && !drop_item.is_nil)
                        {
                            Control_IconValue icon_control = new Control_IconValue(drop_item, "", true, true, 0)
                            {
                                x = offset_x,
                                y = offset1,
                                width = icon_size,
                                height = icon_size,
                                selectable = true,
                                tag = drop_item.@object,
                                tab_index = tab_index
                            };
                            // The cursor rect is in window coordinates, with the panel offset
                            // added. It is widened by one gap, half on each side, so the cursor
                            // also covers the spacing around the icon.
                            icon_control.cursor_destination_rect = new Rect(drops_panel.x + icon_control.x - tab_width_drops / 2, drops_panel.y + icon_control.y, icon_control.width + tab_width_drops, icon_control.height);
                            icon_control.cursor_size_boost = 3;
                            tab_index++;
                            drops_panel.add_child(icon_control);

                            offset_x += tab_width_drops + icon_size;
                        }
                    }
                }
				else
				{
					// For the 36-pixel panel, bottom minus 27 puts the label 9 pixels below the
					// panel top, where icons would otherwise be.
					int y2 = drops_panel.bottom - line_height - 3;
					Control_Label unknown_label = new Control_Label("???",
														(int)Control.AlignmentEnum.Left,
														1.0f, 1.0f)
					{
						x = title_horizontal_offset,
						y = y2,
						width = width_title_centering,
						height = line_height,
						padding = 1
					};
					add_control(unknown_label);
				}

                offset_y = drops_panel.y + drops_panel.height + 12;
            }
			else
			{
                // With no drops section, the next panel follows the stats panel directly.
                offset_y = panel1.y + panel1.height + 12;
            }

            // Powers
			List<Rpg.Enemy.Action> skills_actions = reference_ext.actions
				.Where(x => x.skill_id != 1).ToList();

			// Actions whose skill_id is 1 are left out. Repeated skills are not merged, so each
			// action gets its own icon. As with drops, the section also shows for undiscovered
			// enemies.
			if (skills_actions.Count > 0 || !discovered)
			{
                // Uses the same gap formula as the drops section: one more gap than there are
                // icons.
                int tab_width_affinity = (this.contents_width - 12 - skills_actions.Count * icon_size) / (skills_actions.Count + 1);
                Control_Panel section_panel = new Control_Panel(null, new Rect(5, offset_y, this.contents_width - 15, icon_size + 12));
				add_control(section_panel);

				offset1 = 14;
				offset_x = tab_width_affinity;
				string title_string2 = Vocab.get("powers") + ":";
				size2 = measure_text_ex(title_string2, -1);
				width_title_centering = Math.Min(128, (size2.max_x));
				title_horizontal_offset = section_panel.x + (section_panel.width - width_title_centering) / 2;

				Control_Label section_title = new Control_Label(title_string2,
																		(int)Control.AlignmentEnum.Left,
																		1.0f, 1.0f)
				{
					x = title_horizontal_offset,
					y = section_panel.y - line_height / 2,
					width = width_title_centering,
					height = line_height,
					font_size = 20
				};
				add_control(section_title);

				if (discovered)
				{
					foreach (var x in skills_actions)
					{
						// Once x passes the panel width, icons continue on a new row 24 pixels
						// lower, starting at x 6. The panel keeps its one-row height.
						if (section_panel.width < offset_x)
						{
							offset1 += icon_size;
							offset_x = 6;
						}
						// DataBase.skills is indexed directly by the action's skill_id.
						Rpg.Skill y = DataBase.skills[x.skill_id];
						Control_IconValue icon_control = new Control_IconValue(y.icon_index, "", true, true, 0)
						{
							x = offset_x,
							y = offset1,
							width = icon_size,
							height = icon_size,
							selectable = true,
							tag = y,
							tab_index = tab_index
						};
						icon_control.cursor_destination_rect = new Rect(section_panel.x + icon_control.x - tab_width_affinity / 2, section_panel.y + icon_control.y, icon_control.width + tab_width_affinity, icon_control.height);
						icon_control.cursor_size_boost = 3;
						tab_index++;
						section_panel.add_child(icon_control);

						offset_x += tab_width_affinity + icon_size;
					}
				}
				else
				{
					int y2 = section_panel.bottom - line_height - 3;
					Control_Label unknown_label = new Control_Label("???",
														(int)Control.AlignmentEnum.Left,
														1.0f, 1.0f)
					{
						x = title_horizontal_offset,
						y = y2,
						width = width_title_centering,
						height = line_height,
						padding = 1
					};
					add_control(unknown_label);
				}

				offset_y = section_panel.y + section_panel.height + 12;
			}


			// Immunity
			List<Rpg.BaseItem.Feature> list_immune = reference_ext.features
				.Where(x => x.code == FeatureCode.STATE_RATE && x.value == 0).ToList();

			// A state counts as an immunity when its STATE_RATE feature has the value 0.
			if (list_immune.Count > 0 || !discovered)
			{
                int tab_width_affinity = (this.contents_width - 12 - list_immune.Count * icon_size) / (list_immune.Count + 1);
                Control_Panel section_panel = new Control_Panel(null, new Rect(5, offset_y, this.contents_width - 15, icon_size + 12));
				add_control(section_panel);

				string title_string2 = Vocab.get("immunities") + ":";
				size2 = measure_text_ex(title_string2, -1);
				width_title_centering = Math.Min(128, (size2.max_x));
				title_horizontal_offset = section_panel.x + (section_panel.width - width_title_centering) / 2;

				Control_Label section_title = new Control_Label(title_string2,
																		(int)Control.AlignmentEnum.Left,
																		1.0f, 1.0f)
				{
					x = title_horizontal_offset,
					y = section_panel.y - line_height / 2,
					width = width_title_centering,
					height = line_height,
					font_size = 20
				};
				add_control(section_title);

				if (discovered)
				{
					offset_x = tab_width_affinity;
					offset1 = 14;
					foreach (var x in list_immune)
					{
						// DataBase.states is indexed by the feature's data_id, for both the icon
						// and the tag.
						Control_IconValue icon_control = new Control_IconValue(DataBase.states[x.data_id].icon_index, "", true, true, 0)
						{
							x = offset_x,
							y = offset1,
							width = icon_size,
							height = icon_size,
							selectable = true,
							tag = DataBase.states[x.data_id],
							tab_index = tab_index
						};
						icon_control.cursor_destination_rect = new Rect(section_panel.x + icon_control.x - tab_width_affinity / 2, section_panel.y + icon_control.y, icon_control.width + tab_width_affinity, icon_control.height);
						icon_control.cursor_size_boost = 3;
						tab_index++;
						section_panel.add_child(icon_control);

						offset_x += tab_width_affinity + icon_size;
					}
				}
				else
				{
					int y2 = section_panel.bottom - line_height - 3;
					Control_Label unknown_label = new Control_Label("???",
														(int)Control.AlignmentEnum.Left,
														1.0f, 1.0f)
					{
						x = title_horizontal_offset,
						y = y2,
						width = width_title_centering,
						height = line_height,
						padding = 1
					};
					add_control(unknown_label);
				}

				offset_y = section_panel.y + section_panel.height + 12;
			}

			// Resistance
			List<Rpg.BaseItem.Feature> list_resistances = reference_ext.features.Where(x => x.code == FeatureCode.STATE_RATE && x.value != 0 && x.value < 1 && list_immune.All(y => y.data_id != x.data_id)).ToList();
			// Resistances are STATE_RATE features with a nonzero value below 1. Any state already
			// listed as an immunity is left out, so a state with both a zero rate and a partial
			// rate appears once, under immunities.
			if (list_resistances.Count > 0 || !discovered)
			{
                int tab_width_affinity = (this.contents_width - 12 - list_resistances.Count * icon_size) / (list_resistances.Count + 1);
                Control_Panel section_panel = new Control_Panel(null, new Rect(5, offset_y, this.contents_width - 15, icon_size + 12));
				add_control(section_panel);

				string title_string2 = Vocab.get("resistence") + ":";
				size2 = measure_text_ex(title_string2, -1);
				width_title_centering = Math.Min(128, (size2.max_x));
				title_horizontal_offset = section_panel.x + (section_panel.width - width_title_centering) / 2;
				Control_Label section_title = new Control_Label(title_string2,
																		(int)Control.AlignmentEnum.Left,
																		1.0f, 1.0f)
				{
					x = title_horizontal_offset,
					y = section_panel.y - line_height / 2,
					width = width_title_centering,
					height = line_height,
					font_size = 20
				};
				add_control(section_title);

				if (discovered)
				{
					offset_x = tab_width_affinity;
					offset1 = 14;
					foreach (var x in list_resistances)
					{
						Control_IconValue icon_control = new Control_IconValue(DataBase.states[x.data_id].icon_index, "", true, true, 0)
						{
							x = offset_x,
							y = offset1,
							width = icon_size,
							height = icon_size,
							selectable = true,
							tag = DataBase.states[x.data_id],
							tab_index = tab_index
						};
						icon_control.cursor_destination_rect = new Rect(section_panel.x + icon_control.x - tab_width_affinity / 2, section_panel.y + icon_control.y, icon_control.width + tab_width_affinity, icon_control.height);
						icon_control.cursor_size_boost = 3;
						tab_index++;
						section_panel.add_child(icon_control);

						offset_x += tab_width_affinity + icon_size;
					}
				}
				else
				{
					int y2 = section_panel.bottom - line_height - 3;
					Control_Label unknown_label = new Control_Label("???",
														(int)Control.AlignmentEnum.Left,
														1.0f, 1.0f)
					{
						x = title_horizontal_offset,
						y = y2,
						width = width_title_centering,
						height = line_height,
						padding = 1
					};
					add_control(unknown_label);
				}
			}
		}


		/// <summary>
		/// Colour numbers that positive_param_up_down puts into \C[n] escapes.
		/// </summary>
		static int positive_color = 3;
		private static int negative_color = 2;
		/// <summary>
		/// When set, every enemy is shown as discovered, whatever its kill count.
		/// </summary>
		public bool debug;

		/// <summary>
		/// Builds one selectable icon with the window's handlers attached and returns the next tab
		/// index: one higher by default, one lower when value_tab_index_add is false. The parameter
		/// is a copy, so callers must store the returned value, as the stats rows do.
		/// </summary>
		private int create_control(int y, int width, int height, int value_tab_index, Control_Panel panel, int xx, string text, int icon_index, object tag, bool enabled, Rect cursor_destination_rect = null, bool value_tab_index_add = true, int boost = 0)
		{
			Control_IconValue icon_control = new Control_IconValue(icon_index, text, enabled, true, 0);
			icon_control.selected_changed += on_control_selected;
			icon_control.clicked_handler += on_control_clicked;
			icon_control.x = xx;
			icon_control.y = y;
			icon_control.width = width;
			icon_control.height = height;
			icon_control.selectable = true;
			icon_control.tag = tag;
			icon_control.cursor_destination_rect = cursor_destination_rect;
			icon_control.cursor_size_boost = boost;
			icon_control.tab_index = value_tab_index;
			if (value_tab_index_add)
			{
				value_tab_index++;
			}
			else
			{
				value_tab_index--;
			}
			panel.add_child(icon_control);
			return value_tab_index;
		}

		/// <summary>
		/// Returns "-" for zero. Otherwise the formatted value is wrapped in a colour escape when
		/// it differs from old_value: value 12 and old 10 give \C[3]12\RC, value 8 and old 10 use
		/// colour 2, and equal values stay plain.
		/// </summary>
		private string positive_param_up_down(int value, int old_value, string format = "{0}")
		{
			if (value == 0)
			{
				return "-";
			}

			int delta = value - old_value;
			int color = 0;

			if (delta > 0)
			{
				color = positive_color;
			}
			else if (delta < 0)
			{
				color = negative_color;
			}

			if (color != 0)
			{
				return string.Format("\\C[{0}]{1}\\RC", color, string.Format(format, value));
			}

			return string.Format(format, value);
		}

		object reference_enemy;

		/// <summary>
		/// make_controls_list works from ext, so the enemy is stored there as well before the
		/// window is invalidated.
		/// </summary>
		public void set_reference_enemy(Rpg.Enemy reference_enemy, Game_BaseItem preview_item = null)
		{
			this.reference_enemy = reference_enemy;
			this.ext = reference_enemy;
			Invalidate();
		}

		/// <summary>
		/// Stores the category text and then refreshes.
		/// </summary>
		public void set_reference_item(string category)
		{
			category_string_desc = category;

			refresh();
		}

		/// <summary>
		/// Keeps at most one ingredient: the list is cleared, and refilled only when the item and
		/// its object are both non-null, before refresh runs.
		/// </summary>
		public void view_selected_ingredient_preview(Game_BaseItem ingredient)
		{
			selection_ingredient_preview.Clear();
			if (ingredient != null && ingredient.@object != null)
			{
				selection_ingredient_preview.Add(ingredient);
			}
			refresh();
		}

		public void clear_selected_ingredient_preview()
		{
			selection_ingredient_preview?.Clear();
			refresh();
		}
	}
}
