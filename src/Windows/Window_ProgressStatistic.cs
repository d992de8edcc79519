/*
 * Shows a daily recap popup with eight statistics, each drawn as today's value plus the previous
 * total. On the first confirm it folds today's values into the totals and animates the count
 * moving from one side to the other. The constructor sizes the window and calls
 * make_controls_list, which fills displayed_values_daily and displayed_values_total and keeps each
 * value label in labels. show_next moves through stages: commit and start the animation, then skip
 * to the end, then close. update steps the animation each frame, and dispose restores whatever
 * background sound was active before.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class Window_ProgressStatistic : Window_DB_Popup
	{
		/// <summary>
		/// Indexed by stat position. In unbreakable mode index 2 is never created and stays null,
		/// so every loop that touches a label skips index 2 in that mode.
		/// </summary>
		private Control_Label[] labels = new Control_Label[8];

		private float[] displayed_values_daily = new float[8];

		private float[] displayed_values_total = new float[8];

		/// <summary>
		/// Filled when the animation starts, as displayed total plus today's value, so each row
		/// counts up to exactly the combined number.
		/// </summary>
		private int[] target_values_total = new int[8];

		private bool[] target_values_reached = new bool[8];

		/// <summary>
		/// Either a fixed minimum (1, or 3 for steps) or today's value divided by 300, whichever is
		/// larger. A daily 900 moves 3 per frame and takes 300 frames; a daily 50 moves 1 per frame
		/// and takes 50 frames.
		/// </summary>
		private float[] change_per_frame = new float[8];

		private bool added_to_total;

		public bool individual;

		private bool numbers_updating;

		private Control_Button next;

		private bool bgs_paused;

		private BGS saved_bgs;

		/// <summary>
		/// Parallel to stats_to_show. Index 2 is the row hidden in unbreakable mode, and indexes 6
		/// and 7 get seconds and meters suffixes.
		/// </summary>
		private string[] text_stat_names = new string[8]
		{
			Vocab.get("enemies_defeated"),
			Vocab.get("object_destroyed"),
			Vocab.get("gear_destroyed"),
			Vocab.get("object_created"),
			Vocab.get("event_placed"),
			Vocab.get("block_tile_placed"),
			Vocab.get("time_on_boat"),
			Vocab.get("steps")
		};

		private StatType[] stats_to_show = new StatType[8]
		{
			StatType.EnemiesDefeated,
			StatType.ObjectDestroyed,
			StatType.BrokenEquip,
			StatType.ItemsCreated,
			StatType.PlacedEvents,
			StatType.PlacedTiles,
			StatType.TimeOnBoat,
			StatType.Steps
		};

		public bool termination_requested;

		public Window_ProgressStatistic()
		{
		}

		public Window_ProgressStatistic(int player_index, bool individual)
		{
			this.individual = individual;
			this.player_index = player_index;
			set_multiplayer_opacity();
			// Touch layouts add 24 pixels so the taller Continue button still fits.
			int h = 358;
			if (InputManager.touch_friendly_ui)
			{
				h += 24;
			}
			initialize(0, 0, 500, h);
			make_controls_list(ext);
			openness = 0;
		}

		public override Window_Base close()
		{
			return base.close();
		}

		public override void update()
		{
			if (numbers_updating)
			{
				bool all_values_reached = true;
				for (int i = 0; i < labels.Length; i++)
				{
					// The daily value is clamped at 0 and the total at its target. A row counts as
					// done once its daily value reaches zero.
					if ((i != 2 || !GameLogic.IsUnbreakableMode) && !target_values_reached[i])
					{
						displayed_values_daily[i] = Math.Max(0f, displayed_values_daily[i] - change_per_frame[i]);
						displayed_values_total[i] = Math.Min(displayed_values_total[i] + change_per_frame[i], target_values_total[i]);
						if (displayed_values_daily[i] == 0f)
						{
							target_values_reached[i] = true;
						}
						else
						{
							all_values_reached = false;
						}
						update_numbers(i);
					}
				}
				// The sound started in show_next stops only after every shown row has finished.
				if (all_values_reached)
				{
					numbers_updating = false;
					Sound.stop_BGS();
				}
			}
			base.update();
		}

		protected override void make_controls_list(object ext)
		{
			TextPos textPos = measure_text_ex(Vocab.get("stats.daily_recap_title"));
			int title_width = Math.Min(width - 12, textPos.max_x);
			int title_x = base.x + (width - title_width) / 2;
			Control_Label title_label = new Control_Label(Vocab.get("stats.daily_recap_title"), 0, 1f, 1f)
			{
				y = 6,
				height = line_height + lx,
				width = title_width,
				x = title_x,
				font_size = 24
			};
			add_control(title_label);
			Control_Panel control_Panel = new Control_Panel(null, new Rect(10, title_label.height + 6, width - 35, 274));
			Color ui_color = get_ui_color(2);
			control_Panel.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), ui_color);
			add_control(control_Panel);
			// Sets y to 18, which the rows (through base.y) and the Continue button use as their
			// vertical start.
			y = 18;
			for (int i = 0; i < text_stat_names.Length; i++)
			{
				if (i == 2 && GameLogic.IsUnbreakableMode)
				{
					continue;
				}
				string stat_name = text_stat_names[i];
				StatType stat = stats_to_show[i];
				// Starts from this player's numbers; a null statistic leaves the row at its
				// default zero.
				Game_Statistic game_Statistic = GameLogic.statistics[player_index][stat];
				if (game_Statistic != null)
				{
					displayed_values_daily[i] = game_Statistic.today_steps;
					displayed_values_total[i] = game_Statistic.previous_total_steps;
				}
				// For a shared recap, every other player's values are added into the same row.
				if (!individual)
				{
					for (int j = 0; j < GameLogic.players.Length; j++)
					{
						if (j != player_index)
						{
							Game_Statistic other_statistic = GameLogic.statistics[j][stat];
							if (other_statistic != null)
							{
								displayed_values_daily[i] += other_statistic.today_steps;
								displayed_values_total[i] += other_statistic.previous_total_steps;
							}
						}
					}
				}
				string unit_suffix = "";
				if (i == 6)
				{
					unit_suffix = " " + Vocab.get("stats.seconds_abbrev");
				}
				if (i == 7)
				{
					unit_suffix = " " + Vocab.get("stats.meters_abbrev");
				}
				string value_text = string.Format("{0}{1} + {2}{3}", (int)displayed_values_daily[i], unit_suffix, (int)displayed_values_total[i], unit_suffix);
				int value_width = Math.Min(width - 12, measure_text_ex(value_text).max_x + 8);
				int name_width = Math.Min(width - 12, measure_text_ex(stat_name).max_x + 8);
				// Rows after the hidden one move up so no gap is left; for example, i = 3 draws at
				// row 2, 60 pixels down.
				int row = i;
				if (i >= 2 && GameLogic.IsUnbreakableMode)
				{
					row--;
				}
				int row_y = base.y + row * 30;
				Control_Label name_label = new Control_Label(stat_name, 0, 1f, 1f)
				{
					font_size = 24,
					y = row_y,
					x = 24,
					height = 24,
					width = name_width,
					padding = 0
				};
				Control_Label value_label = new Control_Label(value_text, 0, 1f, 1f)
				{
					font_size = 24,
					y = row_y,
					x = control_Panel.width - value_width - 24,
					height = 24,
					width = value_width,
					padding = 2
				};
				string dots = ".";
				// Adds one dot at a time until the measured width plus 8 reaches the gap between
				// the name and the value.
				for (int k = value_label.x - name_label.right; measure_text_ex(dots).max_x + 8 < k; dots += ".")
				{
				}
				Control_Label dots_label = new Control_Label(dots, 0, 1f, 1f)
				{
					font_size = 24,
					y = row_y,
					x = name_label.right,
					height = 24,
					width = value_label.x - name_label.right,
					padding = 0
				};
				control_Panel.add_child(name_label);
				labels[i] = value_label;
				control_Panel.add_child(value_label);
				control_Panel.add_child(dots_label);
			}
			TextPos textPos2 = measure_text_ex(Vocab.get("Continue"));
			int button_width = Math.Min(width - 12, textPos2.max_x + 200);
			int button_x = base.x + (width - button_width) / 2;
			int height = ((!InputManager.touch_friendly_ui) ? line_height : big_buttons_height);
			// The y position leaves room for all eight rows plus one, even when a row is hidden.
			next = new Control_Button(Vocab.get("Continue"), show_next)
			{
				width = button_width,
				height = height,
				x = button_x,
				y = y + (text_stat_names.Length + 1) * 30 + 28
			};
			add_control(next);
			Control.ForceSelect(player_index, next, true);
		}

		protected override bool on_cancel_pressed_when_active()
		{
			if (base.on_cancel_pressed_when_active())
			{
				return true;
			}
			// Cancel behaves like Continue unless the base window already handled it.
			return show_next();
		}

		public bool show_next()
		{
			Sound.play_cursor(player_index);
			// A per-player recap closes right away and never commits totals.
			if (individual)
			{
				dispose();
				return true;
			}
			// First stage: commit today's values for every player, then animate toward the new
			// totals.
			if (!added_to_total)
			{
				foreach (Game_Player game_Player in GameLogic.players)
				{
					GameLogic.statistics[game_Player.player_index].AddToTotal(stats_to_show);
				}
				refresh();
				added_to_total = true;
				numbers_updating = true;
				// Remembers the current sound state so dispose can restore it after the recap
				// sound.
				bgs_paused = Sound.bgs_paused;
				saved_bgs = Sound.current_BGS;
				Sound.play_BGS("Audio/BGS/exp", 100, 0);
				for (int j = 0; j < labels.Length; j++)
				{
					target_values_reached[j] = false;
					int daily_value = (int)displayed_values_daily[j];
					target_values_total[j] = (int)displayed_values_total[j] + daily_value;
					int min_change = ((j == 7) ? 3 : 1);
					change_per_frame[j] = Math.Max(min_change, (float)daily_value / 300f);
				}
				return true;
			}
			// A press during the animation jumps every row straight to its final values.
			if (numbers_updating)
			{
				numbers_updating = false;
				Sound.stop_BGS();
				for (int k = 0; k < labels.Length; k++)
				{
					if (k == 2 && GameLogic.IsUnbreakableMode)
					{
						target_values_reached[k] = true;
						continue;
					}
					displayed_values_daily[k] = 0f;
					displayed_values_total[k] = target_values_total[k];
					target_values_reached[k] = true;
					update_numbers(k);
				}
				return true;
			}
			// Any press after the animation has finished closes the window.
			dispose();
			return true;
		}

		public override void dispose()
		{
			// Replays the saved sound first and then pauses it again if it was paused before.
			if (saved_bgs != null)
			{
				saved_bgs.play();
			}
			if (bgs_paused)
			{
				Sound.bgs_pause();
			}
			base.dispose();
		}

		/// <summary>
		/// Uses the same format as make_controls_list, "{daily}{suffix} + {total}{suffix}", with
		/// both floats cut down to whole numbers.
		/// </summary>
		private void update_numbers(int i)
		{
			string unit_suffix = "";
			if (i == 6)
			{
				unit_suffix = " " + Vocab.get("stats.seconds_abbrev");
			}
			if (i == 7)
			{
				unit_suffix = " " + Vocab.get("stats.meters_abbrev");
			}
			labels[i].text = string.Format("{0}{1} + {2}{3}", (int)displayed_values_daily[i], unit_suffix, (int)displayed_values_total[i], unit_suffix);
		}
	}
}
