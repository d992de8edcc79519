/*
 * Level-up window where a player spends level-up points on four stats (STR, AGI, INT, WIS) one
 * point at a time. on_major_change takes the actor's tags and current stat values and draws a
 * preview sprite of the character. On first use it also builds the controls: a four-row grid drawn
 * by draw_param as rows of ten gems, talent icon buttons over unlocked gems, and postpone and
 * proceed buttons. accept spends a point on the selected row, pushing it onto the actor's undo
 * stack, and cancel_pressed pops the latest one. Once no points remain the grid is locked and
 * proceed takes focus; confirming on the grid then enters talent inspect mode. current_param_value
 * and the two gem source rects are window state that draw_param reads on every redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Game;
using PELRILOR.Drawing;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using PELRILOR.Rpg;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
	public class Window_ActorLevelUp2 : Window_InventoryGrid_Base
	{
		/// <summary>
		/// Run when proceed is clicked, or when accept is pressed with proceed selected and active.
		/// </summary>
		public Action ok_button_clicked_callback = null;
		/// <summary>
		/// Run when postpone is clicked, or when accept is pressed with postpone selected and
		/// active.
		/// </summary>
		public Action posticipa_button_clicked_callback = null;
		public Control_Button confirm_button;
		public Control_Button posticipa_button;
		public Control_Label label_points;

		Control_Label label_level;
		protected int remainder_x, remainder_y;
		Bitmap gemmine;
		Bitmap gemmOne;
		/// <summary>
		/// Tags of the actor, taken by on_major_change, that Talent.get_talents_level_unlock uses
		/// to decide which levels of each stat are unlock levels drawn with the big gem.
		/// </summary>
		private int[] actor_tags;

		private int[] start_param_value;
		/// <summary>
		/// STR, AGI, INT, WIS in grid row order 0..3. They are re-read from the actor after every
		/// spend or undo and read by draw_param for the number of filled gems and by accept for the
		/// cap of 10.
		/// </summary>
		private int[] current_param_value;

		Sprite actor_sprite;
		Control_Label statname_label;
		Control_Label statdesc_label;
		private Control_Label label_prompt;
		private Control_Label label_actorname;

		public override void on_major_change()
		{
			actor_tags = GameLogic.actors[actor_id].all_tags.ToArray();
			start_param_value = new[] { actor.STR, actor.AGI, actor.INT, actor.WIS };
			current_param_value = new[] { actor.STR, actor.AGI, actor.INT, actor.WIS };
			refresh_preview();
			// Controls are built on the first call only; label_actorname, used just below, is
			// created with them.
			if (grid == null)
				setup(null);

			label_actorname.text = actor.name;
			label_points.text = $"{Vocab.get("lvupwin_points")}: {actor.levelup_points_to_assign}";
			base.on_major_change();
		}

		public int single_item_height = 24;
		public int single_item_width = 24;


		/// <summary>
		/// The constructor replaces both sizes with one frame of the loaded sheets. These rects are
		/// shared by every draw_param call, which shifts them to a coloured frame and back.
		/// </summary>
		Rect source_rect_gemmOne = new Rect(0, 0, 5, 17);
		Rect source_rect_gemmIne = new Rect(0, 0, 4, 13);
		/// <summary>
		/// One list per stat row of that row's talent buttons, filled in make_controls_list and
		/// shown only in inspect mode.
		/// </summary>
		private List<Control>[] talent_buttons = new List<Control>[4];

		public Window_ActorLevelUp2(int player_index, int w, int h, Action button_callback, Action posticipa_callback, Viewport viewport)
		{
			this.viewport = viewport;
			initialize(w, h);
			this.posticipa_button_clicked_callback = posticipa_callback;
			this.ok_button_clicked_callback = button_callback;
			this.player_index = player_index;
			set_multiplayer_opacity();
			gemmine = GraphicCache.system("gemmine");
			gemmOne = GraphicCache.system("gemmone");

			// The big-gem sheet holds 9 frames side by side and the small-gem sheet 5. Frame 0 is
			// the empty gem, and draw_param uses frame index+1 for a filled gem on row index.
			source_rect_gemmOne = new Rect(0, 0, gemmOne.width / 9, gemmOne.height);
			source_rect_gemmIne = new Rect(0, 0, gemmine.width / 5, gemmine.height);
		}

		public override void activate(bool select = true)
		{
			grid.active = true;
			grid.selectable = true;
			Control.ForceSelect(player_index, grid);
			base.activate(select);

			// Talent buttons are hidden on activation so that only the grid takes input.
			for (int i = 0; i < 4; i++)
			{
				if (talent_buttons[i] != null)
					foreach (var item in talent_buttons[i])
					{
						item.active = false;
						item.visible = item.active;
					}
			}
		}

		public void initialize(int width, int height)
		{
			initialize(0, 0, width, height);
		}


		public void refresh_preview()
		{
			// Throws instead of drawing an empty preview.
			if (actor == null)
				throw new NullReferenceException("actor");
			if (actor.character == null)
				throw new NullReferenceException("actor.character");
			// The character is updated and refreshed before its graphic name and index are read.
			actor.character.update();
			if (actor.character is Game_Player) (actor.character as Game_Player).refresh();
			else if (actor.character is Game_Follower) (actor.character as Game_Follower).refresh();
			string graphic = actor.character.character_name;
			int index = actor.character.character_index;
			int x;
			int y;
			int x_inizio = 1;
			int y_inizio = 2;


			Bitmap spritesheet = GraphicCache.composite_bitmap(graphic);
			Bitmap shadow = GraphicCache.system("_tx_Shadow");

			if (spritesheet == null)
				throw new NullReferenceException("bitmap");
			if (shadow == null)
				throw new NullReferenceException("shadow");

			// The sheet is cut into 12 columns and 8 rows: 4 characters across with 3 frames each,
			// and 2 characters down with 4 rows each.
			x = spritesheet.width / 12;
			y = spritesheet.height / 8;

			int off_x = x / 2;
			int off_y = y;
			// Takes the middle frame (x_inizio = 1) of the character's block, in its first row,
			// since (y_inizio - 2) / 2 is 0. Example: index 5 gives column 1*3+1 = 4 and row 1*4 =
			// 4.
			int x1 = (index % 4 * 3 + x_inizio) * x;
			int y1 = (index / 4 * 4 + (y_inizio - 2) / 2) * y;
			Rect charSrc = new Rect(x1, y1, x, y);

			// The sprite is kept across refreshes; only its previous bitmap is disposed before a
			// new one replaces it.
			if (actor_sprite == null)
				actor_sprite = Sprite.Create();
			else
			{
				if (actor_sprite.bitmap != null)
					actor_sprite.bitmap.dispose();
			}

			// Double size with one player, actual size with several.
			int moltiplicatore = 2;
			if (GameLogic.players.Length > 1)
				moltiplicatore = 1;

			// The bitmap is the scaled frame plus 16 px in each direction.
			AdvancedBitmap output_bitmap = new AdvancedBitmap(x * moltiplicatore + 16, y * moltiplicatore + 16);
			actor_sprite.bitmap = output_bitmap;

			int offset_y= 40;
			int offset_x = 0;
			// The shadow is shadow.width/32 * 40 * m wide, centred horizontally. Example: a 32 px
			// shadow with m = 2 is 80 px wide, starting 40 px left of centre.
			Rect shadow_rect = new Rect(output_bitmap.width / 2 - (int)(((float)shadow.width / 32) * offset_y / 2 * moltiplicatore)- offset_x, (y- (int)(((float)shadow.height / 32) * offset_y/2) + 2) * moltiplicatore, (shadow.width / 32) * moltiplicatore * offset_y, shadow.height * moltiplicatore);
			int width = actor_sprite.bitmap.width / 2 - 8;

			Rect textrect1 = new Rect(actor_sprite.bitmap.width - width,shadow_rect.bottom - 42 * moltiplicatore, width, 16 * moltiplicatore);
			Rect textrect2 = new Rect(textrect1.x, textrect1.bottom,actor_sprite.bitmap.width / 2 - 8, 16 * moltiplicatore);
			Rect textrect3 = new Rect(textrect1.x, textrect2.bottom, actor_sprite.bitmap.width / 2 - 8, 8 *moltiplicatore);

			Rect charDst = new Rect(output_bitmap.width / 2 - (x / 2 * moltiplicatore)- offset_x, 2 * moltiplicatore, x * moltiplicatore, y * moltiplicatore);
			// The shadow is drawn first so the character covers it.
			actor_sprite.bitmap.blt(shadow_rect, shadow, new Rect(0, 0, shadow.width, shadow.height));
			actor_sprite.bitmap.blt(charDst, spritesheet, charSrc);
			actor_sprite.visible = true;
			// The origin is at the bottom centre, so set_preview_position places the character's
			// feet.
			actor_sprite.ox = actor_sprite.width / 2;
			actor_sprite.oy = actor_sprite.height;
			actor_sprite.z = z + 1;
			actor_sprite.zoom_x = 1;
			actor_sprite.zoom_y = 1;
			actor_sprite.opacity = 255;
			actor_sprite.skew_x = 0;
			actor_sprite.viewport = viewport;
			set_preview_position();
			actor_sprite.update();
			actor_sprite.Refresh();
		}

		public override int x
		{
			get
			{
				return base.x;
			}
			set
			{
				// Nothing is done when the value is unchanged; otherwise the preview, a separate
				// sprite, is moved along with the window.
				if (value == base.x)
					return;
				base.x = value;
				set_preview_position();
			}
		}
		public override int y
		{
			get
			{
				return base.y;
			}
			set
			{
				// Same as the x setter.
				if (value == base.y)
					return;
				base.y = value;
				set_preview_position();
			}
		}

		public override void SetXY(int x, int y)
		{
			base.SetXY(x, y);
			set_preview_position();
		}

		void set_preview_position()
		{
			// Nothing to move before the first refresh_preview.
			if (actor_sprite == null)
				return;
			actor_sprite.x = (int)(contents_pos.X + contents.width / 6f);
			actor_sprite.y = (int)(contents_pos.Y + height / 6f);
		}

		public override void dispose()
		{
			if (actor_sprite != null)
			{
				actor_sprite.bitmap = null;
				actor_sprite.dispose();
			}
			base.dispose();
		}

		/// <summary>
		/// Lays out the controls top to bottom by advancing next_control_y. Windows taller than 360
		/// px get extra spacing and a scrolling description label. Shorter ones get only the stat
		/// name label, which is why statdesc_label is null-checked everywhere.
		/// </summary>
		protected override void make_controls_list(object ext)
		{
			int next_control_y = lx;
			label_prompt = new Control_Label(Vocab.get("lvupwin_prompt"))
			{
				font_size = 28,
				x = contents_width / 6,
				y = next_control_y,
				height = single_item_height+8,
				width = contents_width * 2/3,
			};
			next_control_y += line_height;

			// The points label sits one item height plus lx above the level label, both in the
			// right part of the window at a sixth of its height.
			label_points = new Control_Label($"{Vocab.get("lvupwin_points")}: {actor.levelup_points_to_assign}", 2)
			{
				x = contents_width * 8 / 9 - contents_width / 4,
				y = contents_height / 6 - single_item_height - lx,
				height = single_item_height,
				width = contents_width / 4
			};
			label_level = new Control_Label(Vocab.level_a + " " + actor.level, 2)
			{
				x = contents_width * 8 / 9 - contents_width / 4,
				y = contents_height / 6,
				height = single_item_height,
				width = contents_width / 4
			};

			next_control_y += line_height; label_actorname  = new Control_Label("label_actorname") {
				x = 0,
				y = contents_height / 6,
				height = single_item_height,
				width = contents_width / 3
			};

			// Yellow while points are waiting to be spent; accept and cancel_pressed switch this
			// colour.
			label_points.font_color = new Color(255, 255, 0);

			if (height > 360)
			{ next_control_y += line_height - 6; }
			else
			{ next_control_y += 2; }

			statname_label = new Control_Label("statname_label")
			{
				x = contents_width  / 3,
				y = next_control_y,
				height = single_item_height,
				width = contents_width /3
			};
			if (height > 360)
			{
				next_control_y += statname_label.height;
				statdesc_label = new Control_Label("statdesc_label")
				{
					font_size = 16,
					x = lx,
					y = next_control_y,
					height = single_item_height,
					width = contents_width - 2 * lx,
					allow_formatting = true,
				};
				statdesc_label.scroll_text = true;
			}






			add_control(label_prompt);
			add_control(label_points);
			add_control(label_level);
			add_control(label_actorname);
			add_control(statname_label);
			if (statdesc_label != null)
				add_control(statdesc_label);

			if (height > 360)
			{
				// The grid starts below the header; the tall layout adds 18 px for the description
				// line.
				next_control_y = contents_height / 6 + line_height + lx + 16 + 2;
			}
			else
			{
				next_control_y = contents_height / 6 + line_height + lx;
			}




			// The grid items are just the numbers 0..3, which draw_param unboxes as the stat
			// index.
			grid = new Control_SpriteGrid(4.Times().Select(x => (object)x).ToArray(), draw_param);
			setup_grid(null);
			grid.invalidate_on_select = true;

			grid.y = next_control_y;
			// Fixed 416 px wide and centred in the frame; the height fits the four stat rows.
			grid.item_height = (cell_size_spacing+6);
			grid.item_width = (416);
			grid.width = grid.item_width;
			grid.height = grid.item_height * 4;//nr params
			grid.x = (frame.width - grid.width) / 2;
			grid.on_select_ext += Grid_on_select_ext;
			add_control(grid);
			grid.select_filtered_index(0);
			next_control_y = grid.bottom + lx;

			posticipa_button = new Control_Button(Vocab.get("lvupwin_postpone"), posticipa_button_clicked)
			{
				x = lx,
				y = next_control_y,
				width = contents_width / 2 - 2 * lx,
				height = 2 * single_item_height
			};
			add_control(posticipa_button);

			confirm_button = new Control_Button(Vocab.get("lvupwin_proceed"), confirm_button_clicked)
			{
				x = contents_width / 2 + lx,
				y = next_control_y,
				width = contents_width / 2 - 2 * lx,
				height = 2 * single_item_height
			};
			add_control(confirm_button);

			// Postpone is usable only while points remain and proceed only once all are spent;
			// enable_button, disable_button and cancel_pressed keep this pairing.
			posticipa_button.active = (actor.levelup_points_to_assign > 0);
			confirm_button.active = (actor.levelup_points_to_assign <= 0);

			for (int i=0;i<4;i++)
			{
				talent_buttons[i] = new List<Control>();
				// Per stat: the unlock levels from the tags, and the actor's talents for that stat
				// (param_index is 1-based), sorted by unlock level.
				var possible_level_unlock = Talent.get_talents_level_unlock(actor_tags, i + 1);
				var param_talents = actor.talents_ids.Select(x => DataBase.talents[x]).Where(x => x.param_index == i + 1).OrderBy(x => x.level_to_unlock).ToArray();
				int ind = 0;
				// A button is added only when the next talent's level equals the current unlock
				// level, and the walk ends after the last talent. A stat with no talents gets an
				// empty list, which inspect_mode_start answers with a buzzer.
				if (ind < param_talents.Length)
				foreach (var unlock_level in possible_level_unlock)
				{
					if (param_talents[ind].level_to_unlock == unlock_level)
					{
							var rect = get_gemma_position(i, unlock_level);
							// The gem rect is shrunk to a 24x24 icon centred on it and lowered 8
							// px; the touch and selection areas are grown around that icon.
							rect.x += (rect.width - 24) / 2;
							rect.y += (rect.height - 24) / 2 + 8;
							rect.height = 24;
							rect.width = 24;
								var button = new Control_IconValue(param_talents[ind], null);
							button.selected_changed += talent_button_selected_changed;
							button.touch_rectangle = new Rect(rect.x - 10, rect.y - 12, rect.width + 24, rect.height + 24);
							button.selection_rect = new Rect(rect.x - 2, rect.y - 4, rect.width + 8, rect.height + 8);
							// Hidden and unselectable until inspect_mode_start turns on the
							// current row's buttons.
							button.active = false;
							button.selectable = false;
							button.overlapping = true;
							
							button.set_size(rect);
							talent_buttons[i].Add(button);

							add_control(button);
							ind++;
							if (ind >= param_talents.Length)
								break;
					}
				}
			}
		}

		/// <summary>
		/// Replaces the stat text with the selected talent's name and, in the tall layout, its
		/// description.
		/// </summary>
		private void talent_button_selected_changed(object sender, EventArgs e)
		{
			var ctrl_icon_value = (sender as Control_IconValue).item as Talent;
			statname_label.text = ctrl_icon_value.name.localization;
			if(statdesc_label != null)
				statdesc_label.text = GameLogic.talent_description((sender as Control_IconValue).item as Talent);
		}

		protected override void cursor_down_when_active(bool wrap, bool shift_down)
		{
			Sound.play_cursor(player_index);
			// Inspect mode is closed first, so the talent buttons are hidden and the grid is
			// focused again before the cursor moves.
			if (inspect_talent_mode)
				inspect_mode_end();
			base.cursor_down_when_active(wrap, shift_down);
		}

		public bool inspect_talent_mode = false;

		/// <summary>
		/// Shows and focuses only the talent buttons of the selected row and deactivates the grid;
		/// a row without talents only sounds the buzzer.
		/// </summary>
		void inspect_mode_start()
		{
			if (talent_buttons[grid.index].Count == 0)
			{
				Sound.play_buzzer();
				return;
			}
			inspect_talent_mode = true;

			for (int i = 0; i < 4; i++)
			{
					foreach (var item in talent_buttons[i])
				{
					item.active = i == grid.index;
					item.visible = item.active;
					item.selectable = item.active;
					item.Invalidate();
				}
			}
			grid.active = false;
			// Focus goes to the row's lowest-level talent, since buttons were added in unlock
			// order.
			Control.ForceSelect(player_index, talent_buttons[grid.index][0], true);
		}

		/// <summary>
		/// Hides every talent button, gives input back to the grid and restores the stat texts of
		/// the current row.
		/// </summary>
		void inspect_mode_end()
		{
			inspect_talent_mode = false;
			for (int i = 0; i < 4; i++)
			{
				foreach (var item in talent_buttons[i])
				{
					item.active = false;
					item.selectable = false;
					item.visible = false;
				}
			}
			grid.active = true;
			if (statname_label != null)
				statname_label.text = (String)DataBase.system.terms.commands[(82 + grid.index)].name;
			if (statdesc_label != null)
				statdesc_label.text = (String)DataBase.system.terms.commands[(86 + grid.index)].name;
			Control.ForceSelect(player_index, grid, true);
		}

		protected override void cursor_up_when_active(bool wrap, bool shift_down)
		{
			Sound.play_cursor(player_index);
			if (inspect_talent_mode)
				inspect_mode_end();
			base.cursor_up_when_active(wrap, shift_down);
		}


		private void Grid_on_select_ext(object new_index, object old_index)
		{
			if (statname_label != null)
				statname_label.text = (String)DataBase.system.terms.commands[(82 + grid.index)].name;
			if (statdesc_label != null)
				statdesc_label.text = (String)DataBase.system.terms.commands[(86 + grid.index)].name;
			// The cursor sound plays only when the row really changed or either index is missing.
			if (old_index == null || new_index == null || (int)new_index != (int)old_index)
				Sound.play_cursor(player_index);
		}

		protected override void begin_draw()
		{
			Matrix transform = Matrix.Identity;
			Graphics.prepare_draw_over(nameof(begin_draw), contents, false, true, transform);
		}

		public override Window_Base close()
		{
			actor_sprite.visible = false;
			return base.close();
		}

		public override Window_Base open()
		{
			actor_sprite.visible = true;
			return base.open();
		}

		public override void hide()
		{
			if (actor_sprite != null)
				actor_sprite.visible = false;
			base.hide();
		}

		public override void show()
		{
			if (actor_sprite != null)
				actor_sprite.visible = true;
			base.show();
		}

		public override void refresh()
		{
			base.refresh();
			frame.Invalidate(false);
		}

		/// <summary>
		/// Screen rect of the gem for level actual_val (from 1) on stat row index. Every earlier
		/// gem adds twice its width, because gems are drawn at scale 2; unlock-level gems count one
		/// pixel less. Example: with unlock level 3, big width W and small width w, level 4 adds (w
		/// + w + W - 1) * 2 and then w. Throws for levels below 1.
		/// </summary>
		private Rect get_gemma_position(int index, int actual_val)
		{
			if(actual_val <=0 )
				throw new Exception($" index is {index}, actual_val is {actual_val}, actor: {actor} ");
			var r = grid.item_rect(index);
			var gemmOne_indx = Talent.get_talents_level_unlock(actor_tags, index + 1);
			// The offset is 18 px larger when the stat has just one unlock level.
			var offset_x = 109-18;
			if (gemmOne_indx.Count == 1)
				offset_x = 109;
			r.x += offset_x;
			r.x += Enumerable.Range(1, actual_val - 1).Sum((i) => gemmOne_indx.Contains(i) ? source_rect_gemmOne.width - 1 : source_rect_gemmIne.width) * 2;
			r.x += gemmOne_indx.Contains(actual_val) ? source_rect_gemmOne.width : source_rect_gemmIne.width;
			r.width = (gemmOne_indx.Contains(actual_val) ? source_rect_gemmOne.width : source_rect_gemmIne.width) * 2;
			r.height = ((gemmOne_indx.Contains(actual_val) ? source_rect_gemmOne.height : source_rect_gemmIne.height) * 2) + 8;
			r.y += 16;
			// Lifts the rect by how much its height exceeds the unscaled big-gem height.
			r.y += source_rect_gemmOne.height - r.height;
			return r;
		}
		/// <summary>
		/// Centre of the gem rect, used by accept as the particle origin.
		/// </summary>
		private Point get_animation_position(int index, int actual_val)
		{
			Rect r = get_gemma_position(index, actual_val);
			int gemma_y = (int)r.Center.Y;
			int gemma_x = (int)r.Center.X;
			return new Point(gemma_x, gemma_y);
		}
		/// <summary>
		/// Draws one stat row: its value, its icon, a +1 hint and ten gems.
		/// </summary>
		private void draw_param(object index_bx, Rect rect)
		{
			if (actor == null) return;

			int index = (int)index_bx;
			int icon_id = index +13;

			int num_offset = 2;
			int actual_start_x = rect.x;
			int actual_start_y = rect.y + (num_offset);
			int actual_width = rect.width;
			
			change_color(text_color(0));
			// The font fits the row height, capped at 32, and is reset to 24 at the end.
			contents.font.size = Math.Min(32, rect.height - 2);


			var param_talents = Talent.get_talents_level_unlock(actor_tags, index + 1);
			

			Term param_term = DataBase.system.terms.@params[13+index];
			int icon_start_pos = actual_start_x + 2 * num_offset;
			// The shown value is the base parameter plus the points assigned in this level-up.
			draw_text(icon_start_pos, actual_start_y + 2, 18 * num_offset, rect.height,
				(actor.actor.base_params[index] + actor.levelup_choice[index]).ToString(), 1);

			icon_start_pos += 22 * num_offset;

			draw_icon_with_scale(param_term.icon_index, icon_start_pos, actual_start_y, true, num_offset);
			
			
			int limit = 10;



			// +1 shows only on the selected row while points remain.
			if (grid.index == index && actor.levelup_points_to_assign > 0)
				draw_text(actual_start_x + actual_width - 22 * num_offset, actual_start_y + 2, 18 * num_offset, rect.height - 2, "+1", 1);

			// Gems are drawn right to left, one per level from 10 down to 1, starting
			// 30*num_offset px before the row's right edge.
			int bx = actual_start_x + actual_width - 30 * num_offset;
			int by = actual_start_y + 18* num_offset;

			// With sep = -1 each small gem is placed one source pixel closer to the next; big gems
			// move by their full width.
			int sep = -1;
			int other_rect_width = source_rect_gemmIne.width;

			bool draw_needed_free_space = false;
			var tals = actor.talents_ids.Select(id=>DataBase.talents[id]).Where(tal => tal.param_index - 1 == index).ToArray();
			var param = current_param_value[index];
			for (int i = limit; i > 0; i--)
			{
				if (param_talents.Contains(i))
				{
					if(i <= param)
					{
						// Shifts the shared rect to this stat's coloured frame, then shifts it
						// back after drawing so later gems and rows start from the empty frame
						// again.
						source_rect_gemmOne.Offset((index + 1) * source_rect_gemmOne.width, 0);
						contents.blt(bx, by, gemmOne, source_rect_gemmOne, (byte)255, num_offset, new Vector2(source_rect_gemmOne.width, source_rect_gemmOne.height));

						var tal = tals.FirstOrDefault(t => t.level_to_unlock == i);
						// Icon of the actor's talent unlocked at this level, or icon 125 if it has
						// none there.
						if (tal != null)
							draw_icon(tal.icon_index, bx - 27, by - 32, true);
						else
							draw_icon(125, bx -28, by -25, true);
						source_rect_gemmOne.Offset(-(index + 1) * source_rect_gemmOne.width, 0);
					}
					else
					{
						// An unlock level not yet reached is drawn with the empty frame 0.
						contents.blt(bx, by, gemmOne, source_rect_gemmOne, (byte)255, num_offset, new Vector2(source_rect_gemmOne.width, source_rect_gemmOne.height));
					}
					if (sep < 0)
						bx -= source_rect_gemmOne.width * num_offset;
					else
						bx -= (source_rect_gemmOne.width + sep) * num_offset;
					
					draw_needed_free_space = true;
				}
				else
				{
					if(i <= param)
					{
						// A reached ordinary level uses the same shift-and-restore on the
						// small-gem rect.
						source_rect_gemmIne.Offset((index + 1) * other_rect_width, 0);
						contents.blt(bx, by, gemmine, source_rect_gemmIne, (byte)255, num_offset, new Vector2(source_rect_gemmIne.width, source_rect_gemmIne.height));
						source_rect_gemmIne.Offset(-1 * (index + 1) * other_rect_width, 0);
					}
					else
					{
						contents.blt(bx, by, gemmine, source_rect_gemmIne, (byte)255, num_offset, new Vector2(source_rect_gemmIne.width, source_rect_gemmIne.height));
					}
					bx -= (source_rect_gemmIne.width + sep) * num_offset;
					if (sep < 0) {
						
						if(draw_needed_free_space)
						{
							draw_needed_free_space = false;
						}
					}
				}
			}
			contents.font.size =24;
		}

		public bool is_button_enabled()
		{
			// False until the controls exist.
			if (confirm_button == null)
				return false;

			return confirm_button.active;
		}

		/// <summary>
		/// Used once all points are spent: locks the grid so input goes to the buttons, and focuses
		/// proceed when it is active.
		/// </summary>
		public void enable_button()
		{
			grid.selectable = false;
			grid.active = false;
			if (posticipa_button != null)
				posticipa_button.active = actor.levelup_points_to_assign > 0;
			if (confirm_button != null)
			{
				confirm_button.active = actor.levelup_points_to_assign <= 0;
				if (confirm_button.active)
					Control.ForceSelect(player_index, confirm_button, true);
			}
		}

		/// <summary>
		/// Refreshes both buttons from the remaining points and gives input back to the grid.
		/// </summary>
		public void disable_button()

		{
			if (posticipa_button != null)
				posticipa_button.active = actor.levelup_points_to_assign > 0;
			if (confirm_button != null)
			{
				confirm_button.active = actor.levelup_points_to_assign <= 0;
			}
			confirm_button.Invalidate();
			grid.selectable = true;
			grid.active = true;
		}


		bool confirm_button_clicked(Point arg)
		{
			// Proceed plays the confirm sound before its callback; postpone runs its callback
			// without a sound.
			Sound.play_ok();
			ok_button_clicked_callback?.Invoke();
			return true;
		}


		bool posticipa_button_clicked(Point arg)
		{
			posticipa_button_clicked_callback?.Invoke();
			return true;
		}



		/// <summary>
		/// Splits calc_height into 10 equal rows. inventory_size = 0 makes padding_total 0 and
		/// rest_margin 6*(-1) + 6*1 = 0, and the flag picks 6 in both branches. Example: 365 gives
		/// 36 with remainder 5.
		/// </summary>
		public static void CalcItemHeight(int calc_height, bool versione_ridotta, out int single_item_height, out int remainder)
		{
			int padding = 2;
			int res_margin = versione_ridotta ? 6 : 6; //multiplied with number of items
			int clmnsNr = 1;
			int rows = 9;
			int inventory_size = 0;

			int padding_total = padding * 2 * inventory_size;
			int rest_margin = res_margin * (inventory_size - 1) + res_margin * clmnsNr;
			int divisor = rows + clmnsNr;
			single_item_height = (calc_height - padding_total - rest_margin) / divisor;
			remainder = calc_height - padding_total - rest_margin - (single_item_height) * divisor;
		}

		public void toggle_posticipa(bool v)
		{
			if (posticipa_button != null)
				posticipa_button.active = v;

		}

		/// <summary>
		/// All terms are fixed at 1, so the width is calc_width - 4 with remainder 0. Example: 420
		/// gives 416, 0.
		/// </summary>
		public static void CalcItemWidth(int calc_width, bool versione_ridotta, out int single_item_width, out int remainder)
		{
			int padding = 2;
			int res_margin = versione_ridotta ? 6 : 6; //multiplied with number of items
			int clmnsNr = versione_ridotta ? 1 : 1;
			int inventory_size = versione_ridotta ? 1 : 1;

			int padding_total = padding * 2 * inventory_size;
			int rest_margin = res_margin * (inventory_size - 1);

			single_item_width = (calc_width - padding_total - rest_margin) / (clmnsNr);
			remainder = calc_width - padding_total - rest_margin - (single_item_width) * (clmnsNr);
		}

		/// <summary>
		/// On an active, selected grid, spends a point on the selected stat, or enters inspect mode
		/// when none remain. Otherwise it closes inspect mode or acts on the selected button.
		/// </summary>
		public override void accept()
		{
			if (grid.active && grid.selected)
			{
				if (actor.levelup_points_to_assign > 0)
				{
					int param = grid.index;
					// Each stat is capped at 10, the number of gems in a row.
					if (current_param_value[param] >= 10)
					{
						Sound.play(PELRILOR.Rpg.SystemSound.Buzzer);
						return;
					}

					// Pushed so cancel_pressed can undo choices in reverse order.
					actor.level_up_choice_param_list.Push(param);
					actor.levelup_choice[param] += 1;

					// The value after this point, used to find the gem to animate.
					var actual_val = actor.actor.base_params[param] + actor.levelup_choice[param];

					label_points.font_color = normal_color;
					label_points.text = $"{Vocab.get("lvupwin_points")}: {actor.levelup_points_to_assign}";
					// That was the last point: the grid is locked and focus moves to proceed.
					if (actor.levelup_points_to_assign == 0)
					{
						enable_button();
						grid.active = false;
						grid.selectable = false;
					}

					// Re-read so draw_param fills the new gem on redraw.
					current_param_value = new[] { actor.STR, actor.AGI, actor.INT, actor.WIS };
					grid.Invalidate();
					var p = get_animation_position(param, actual_val);
					// Reaching an unlock level plays a different particle effect and sound than an
					// ordinary gem.
					if (Talent.get_talents_level_unlock(actor_tags, param + 1).Contains(actual_val))
					{
						play_particle_effect(new Point(p.X, p.Y), 171 + param);
						Sound.play(PELRILOR.Rpg.SystemSound.Favorite);
					}
					else
					{
						play_particle_effect(new Point(p.X, p.Y), 181 + param);
						Sound.play(PELRILOR.Rpg.SystemSound.OK);
					}
				}
				else
				{
					// No points left: confirming on the grid opens the selected row's talent
					// buttons.
					inspect_mode_start();
				}
			}

			else
			{
				if (inspect_talent_mode)
					inspect_mode_end();
				else
				{
					if (confirm_button.selected)
					{
						// Proceed chosen while points remain only sounds the buzzer.
						if (confirm_button.active)
						{
							ok_button_clicked_callback?.Invoke();
						}
						else
						{
							Sound.play_buzzer();
						}
					}
					else if (posticipa_button.selected && posticipa_button.active)
					{
						posticipa_button_clicked_callback?.Invoke();
					}
					else
					{
						// Nothing actionable is selected, so the grid takes input again.
						grid.active = true;
					}
				}
			}
		}

		public override void update()
		{
			base.update();
			// Inspect mode closes as soon as focus is on nothing, a label, the grid or a panel,
			// i.e. off the talent buttons.
			if (Control.selected_control(player_index) == null || Control.selected_control(player_index) is Control_Label || Control.selected_control(player_index) is Control_SpriteGrid || Control.selected_control(player_index) is Control_Panel)
			{
				if (inspect_talent_mode)
					inspect_mode_end();
			}
		}

		/// <summary>
		/// Ignored while an animation runs. It first closes inspect mode; otherwise it undoes the
		/// latest assigned point.
		/// </summary>
		public void cancel_pressed()
		{
			if(animation_running)
				return;

			if (inspect_talent_mode)
			{
				inspect_mode_end();
				return;
			}

			var index = -1;
			// With an empty stack index stays -1 and nothing changes, but the grid is still
			// refocused.
			if (actor.level_up_choice_param_list.Count > 0)
				index = actor.level_up_choice_param_list.Peek();
			if (index >= 0)
			{
				
				actor.levelup_choice[index] -= 1;
				actor.level_up_choice_param_list.Pop();
				string prompt = "";
				prompt = $"{Vocab.get("lvupwin_points")}: {actor.levelup_points_to_assign}";
				if (actor.levelup_points_to_assign > 0)
				{
					// Back to the yellow of the initial layout while points remain.
					label_points.font_color = new Color(255, 255, 0);
				}
				label_points.text = prompt;

				current_param_value = new[] { actor.STR, actor.AGI, actor.INT, actor.WIS };
				grid.Invalidate();
				// Proceed was active, so no points were left before the undo; input goes back to
				// the grid.
				if (is_button_enabled())
					disable_button();
			}
			// Moves the cursor to the stat just lowered.
			grid.select_filtered_index(index);
			Control.ForceSelect(player_index, grid, true);
		}
	}
}
