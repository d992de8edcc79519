/*
 * A window for editing how many of each tracked item a player wants, and how many of each item
 * this player has ordered from other players, with a summary of the recipe ingredients those items
 * need. Rows run in a fixed order: this player's tracked items, then the orders found in other
 * players' lists, then ingredient rows that are drawn but never selectable. Tracked items are
 * copied, so edits stay local until add_new_items_to_tracked_items writes them back. Order rows
 * are the other players' own Tracked_item objects, so changing a count edits those objects
 * directly, and modify_requests_to_tracked_items then removes zero entries and signals the
 * tracking change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using System;

namespace PELRILOR.Windows
{
	public class Window_TrackEdit : Window_Selectable
	{

		protected int _item_height;
		private bool draw_ingr_in_two_column;

		/// <summary>
		/// Upper bound for a row's count: achievements act as a 0/1 toggle, and every other item
		/// goes up to 25.
		/// </summary>
		private int max_item(Game.Game_BaseItem item)
		{
			if (item._class == ItemType.achievement)
			{
				return 1;
			}
			else
			{
				return 25;
			}
		}

		/// <summary>
		/// Row budget used by over_max_lines: 10 when the touch UI is on or more than one player is
		/// present, otherwise 12.
		/// </summary>
		private static int max_lines
		{
			get
			{
				if (Input.InputManager.touch_friendly_ui || Game.GameLogic.players.Length > 1)
				{
					return 10;
				}
				return 12;
			}
		}

		internal override int item_height
		{
			get
			{
				return _item_height;
			}
		}

		/// <summary>
		/// Empty override, so the base scrollbar never updates in this window.
		/// </summary>
		public override void update_scrollbar()
		{
		}

		/// <summary>
		/// Empty override, so dragging a touch does not scroll the list.
		/// </summary>
		protected override void update_list_scroll(Microsoft.Xna.Framework.Input.Touch.TouchLocation touch)
		{
		}

		List<Rpg.Recipe.RecipeIngredient> ingredients = new List<Rpg.Recipe.RecipeIngredient>();
		/// <summary>
		/// Pixel gap added between the last selectable row and the first ingredient row, both when
		/// sizing and when drawing.
		/// </summary>
		int sep_between_ingredients = 10;
		/// <summary>
		/// Local copies of the player's tracked items; entries with zero count are kept while
		/// editing.
		/// </summary>
		public List<Game_Player.Tracked_item> tracked_Items = new List<Game_Player.Tracked_item>();
		/// <summary>
		/// Entries taken by reference from other players' tracked lists whose orderer is this
		/// player's input index.
		/// </summary>
		public List<Game_Player.Tracked_item> myorders = new List<Game_Player.Tracked_item>();

		public Window_TrackEdit() { }
		public Window_TrackEdit(int player_index, Game.Game_BaseItem item_to_track, int width, Drawing.Viewport viewport)
		{
			this.viewport = viewport;
			big_buttons = Input.InputManager.touch_friendly_ui;
			touch_mode = Input.InputManager.touch_friendly_ui;

			// The row height is fixed here from the touch setting; item_height returns it to the
			// base layout.
			if (big_buttons)
				_item_height = big_buttons_height;
			else
				_item_height = line_height;

			tracked_Items = new List<Game_Player.Tracked_item>();
			myorders = new List<Game_Player.Tracked_item>();
			this.player_index = player_index;
			int input_index = Input.InputManager.player_to_input_index[player_index];
			player.put_item_to_track_first(item_to_track, input_index);

			// New Tracked_item instances, so changing a count in this window does not touch the
			// player's list until it is written back.
			foreach (Game_Player.Tracked_item track in player.tracked_Items)
			{
				tracked_Items.Add(new Game_Player.Tracked_item(track.item, track.num_item, track.player_that_order_index));
			}

			foreach (Game_Player gpl in Game.GameLogic.players)
			{
				if (gpl.player_index != player_index)
				{
					if (gpl.tracked_Items != null)
					{
						foreach (Game_Player.Tracked_item track in gpl.tracked_Items)
						{
							// Orders are matched by input index, not by player index, because
							// player_that_order_index stores the input index.
							if (track.player_that_order_index == Input.InputManager.player_to_input_index[player_index])
							{
								myorders.Add(track);
							}
						}
					}
				}
			}

			set_multiplayer_opacity();

			// In keyboard mode the arrows must exist before initialize, because initialize calls
			// refresh and draw_item sets the arrows' positions. In touch mode draw_item never
			// touches them, so they are created later by the selection handler.
			if (touch_mode)
			{
				initialize(width);
				set_handler(":selection", create_arrows);
			}
			else
			{
				create_arrows();
				initialize(width);
			}

			int type = 0;
			int num = get_item_at_index(0, out type).num_item;
			index = 0;
		}

		/// <summary>
		/// Replaces the player's tracked list with the local entries whose count is above zero, so
		/// setting a row to 0 stops tracking it.
		/// </summary>
		public void add_new_items_to_tracked_items()
		{
			if (player.tracked_Items != null)
			{
				player.tracked_Items.Clear();
			}
			else
			{
				player.tracked_Items = new List<Game_Player.Tracked_item>();
			}
			foreach (Game_Player.Tracked_item track in tracked_Items)
			{
				if (track.num_item > 0)
				{
					player.tracked_Items.Add(track);
				}
			}
		}

		/// <summary>
		/// Counts one line per tracked item, per order and per merged ingredient, then compares
		/// against max_lines. Example: 3 tracked, 1 order and 7 ingredients give 11, which is over
		/// the limit with touch UI or several players (10) and within it otherwise (12). A null
		/// myorders counts as zero.
		/// </summary>
		public static bool over_max_lines(List<Game_Player.Tracked_item> tracked_Items, List<Game_Player.Tracked_item> myorders)
		{
			int num_track = 0;
			if (tracked_Items != null)
			{
				num_track = tracked_Items.Count();
			}
			int num_orders = 0;
			if (myorders != null)
			{
				num_orders = myorders.Count();
			}
			List<Rpg.Recipe.RecipeIngredient> ingredients = find_all_ingredients_from_items(tracked_Items);
			int total_lines = num_track + num_orders + ingredients.Count();
			if (total_lines > max_lines)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// For every order, finds the entries in other players' lists with the same item id, item
		/// class and orderer. A zero count removes the entry, and i-- keeps the next entry from
		/// being skipped after RemoveAt. Otherwise the count is copied. The owning player's
		/// tracking change is signalled on each match, even when the count did not change.
		/// </summary>
		public void modify_requests_to_tracked_items()
		{
			foreach (Game_Player.Tracked_item track in myorders)
			{
				foreach (Game_Player gpl in Game.GameLogic.players)
				{
					if (gpl.player_index != player_index)
					{
						if (gpl.tracked_Items != null)
						{
							for (int i = 0; i < gpl.tracked_Items.Count; i++)
							{
								Game_Player.Tracked_item comp_tr = gpl.tracked_Items[i];
								if (comp_tr.item._item_id == track.item._item_id && comp_tr.item._class == track.item._class && track.player_that_order_index == comp_tr.player_that_order_index)
								{
									if (track.num_item == 0)
									{
										gpl.tracked_Items.RemoveAt(i);
										i--;
									}
									else
									{
										comp_tr.num_item = track.num_item;
									}
									Game.GameLogic.temp.player_tracking_change(gpl.player_index, true);
								}
							}
						}
					}
				}
			}
		}

		public virtual void initialize(int width)
		{
			// Total height is the tracked and order rows at item_height, the ingredient rows at
			// line_height, the separator gap, vertical spacing per selectable row and padding on
			// both sides. Example: 2 tracked, 1 order and 6 ingredients at 24px, spacing 4 and
			// padding 12 give 48+144+24+10+12+24 = 262.
			ingredients = find_all_ingredients_from_items(tracked_Items);
			int height = tracked_Items.Count * item_height;
			int ingredlines = ingredients.Count * line_height;
			int orderlines = myorders.Count * item_height;
			int totalheight = height + ingredlines + orderlines + sep_between_ingredients + spacing_vertical * (myorders.Count + tracked_Items.Count) + 2 * padding;
			float roomyZoom = 1.0f;
			if (viewport != null)
			{
				roomyZoom = viewport.zoom;
			}
			// Usable height is the render height in this viewport's zoomed units, minus 48.
			// Example: render height 720 at zoom 2 gives 312.
			int height_room = (int)((float)GraphicSettings.render_height / roomyZoom - 48);
			if (totalheight > height_room)
			{
				// When the window is too tall, ingredients are packed two per row, so their height
				// and spacing are halved with integer division before the two-column flag is set
				// for draw_item.
				totalheight = height + ingredlines / 2 + orderlines + sep_between_ingredients + spacing_vertical * (ingredients.Count / 2 + myorders.Count - 1 + tracked_Items.Count) + 2 * padding;
				draw_ingr_in_two_column = true;
			}
			else
			{
				draw_ingr_in_two_column = false;
			}
			initialize(0, 0, width, totalheight);
			refresh();
			// The window is built closed; openness must be raised elsewhere before it shows.
			openness = 0;
		}

		internal virtual int window_width
		{
			get
			{
				return viewport_width - 128;
			}
		}

		internal int visible_line_number
		{
			get
			{
				return 4;
			}
		}

		/// <summary>
		/// Includes the ingredient rows so that draw_all_items draws them. Cursor movement is still
		/// capped at tracked plus orders.
		/// </summary>
		internal override int item_max
		{
			get
			{
				if (tracked_Items == null)
				{
					return 0;
				}
				return tracked_Items.Count + ingredients.Count + myorders.Count;
			}
		}

		protected override void select_by_touch(int iindex, Vector2 pos)
		{
			// Touch can only select tracked-item rows. Order and ingredient rows ignore the touch.
			if (iindex >= tracked_Items.Count)
				return;

			base.select_by_touch(iindex, pos);
			if (!disposed)
				refresh();
		}

		public override bool arrow_left_pressed(Microsoft.Xna.Framework.Vector2 arg1, Microsoft.Xna.Framework.Vector2 arg2, PELRILOR.Base.IScreenElement isce)
		{
			// Achievements cannot be decreased with the left arrow. Returning false reports the
			// press as not handled.
			if (tracked_Items.ElementAtOrDefault(index) != null && tracked_Items[index].item._class == ItemType.achievement)
			{
				return false;
			}
			// Held-arrow repeat: a step fires only once the countdown goes negative, and each
			// fired step shortens the next delay by 3 down to next_press_timer_min. Example: with
			// an accelerated delay of 15, the next delays are 15, then 12, then 9.
			if (next_press_timer < 0)
			{
				next_press_timer = next_press_timer_accelerated;
				next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated-3);
				change_number(-1,false);
			}
			else
			{
				next_press_timer--;
			}
			return true;
		}

		public override bool arrow_right_pressed(Microsoft.Xna.Framework.Vector2 arg1, Microsoft.Xna.Framework.Vector2 arg2, PELRILOR.Base.IScreenElement isce)
		{
			if (next_press_timer < 0)
			{
				next_press_timer = next_press_timer_accelerated;
				next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
				change_number(1,false);
			}
			else
			{
				next_press_timer--;
			}
			return true;
		}


		internal override void update_touch_interaction()
		{
			// The base touch handling may move the selection onto an order or ingredient row. In
			// that case the previous index is restored and the hover highlight is cleared.
			int temp_index = _index;
			base.update_touch_interaction();
			if (_index >= tracked_Items.Count)
				_index = temp_index;
			
			if (_hoverIndex >= tracked_Items.Count)
				_hoverIndex = -1;
		}

		public override void refresh()
		{
			// Ingredients are recomputed on every redraw because their totals depend on the
			// current counts.
			ingredients = find_all_ingredients_from_items(tracked_Items);
			if (contents.height != contents_height)
			{
				create_contents();
			}
			else
			{
				contents.clear();
			}
			draw_all_items();
		}
		public override void update()
		{
			// The selection must stay within tracked plus order rows. Any other value throws, with
			// the tracked list in the message for diagnosis.
			if (index < 0 || index > tracked_Items.Count + myorders.Count - 1)
			{
				string s = "None";
				if (tracked_Items.Count > 0)
				{
					s = string.Join(",", tracked_Items.Select(x => x.ToString()));
				}
				throw new Exception(string.Format("Index was {0}, tracked items were {1} : {2}, {3}", index, tracked_Items.Count, s, tracked_Items[0].num_item));
			}
			base.update();
		}

		/// <summary>
		/// The out value is 1 for a tracked item and 2 for an order, with order rows offset by the
		/// tracked count. An index past both lists returns null.
		/// </summary>
		public Game_Player.Tracked_item get_item_at_index(int index, out int type)
		{
			if (index < tracked_Items.Count)
			{
				type = 1;
				return tracked_Items.ElementAtOrDefault(index);
			}
			else
			{
				type = 2;
				return myorders.ElementAtOrDefault(index - tracked_Items.Count);
			}
			
		}

		/// <summary>
		/// Selectable rows use the base layout. Ingredient rows are stacked at line_height below
		/// the last selectable row. Example: with 3 selectable rows, index 5 lands two line heights
		/// below the bottom of row 2.
		/// </summary>
		internal override Rect item_rect(int index)
		{
			int num_items = tracked_Items.Count + myorders.Count;
			if (index < num_items)
			{
				return base.item_rect(index);
			}
			else
			{
				Rect last = base.item_rect(num_items-1);
				last.y = last.y + last.height;
				last.height = line_height;
				last.y = last.y +  line_height * (index - num_items);
				return last;
			}
		}

		internal override void draw_item(int index)
		{
			int type = 0;
			Rect rect = item_rect_for_text(index);
			int input_index = Input.InputManager.player_to_input_index[player_index];
			int icony = rect.y + rect.height / 2 - line_height / 2;
			// The selected row, or row 0 when nothing is selected, gets the editable layout: a
			// name area, then the count with arrows in the third of three equal columns.
			if (index == this.index || this.index < 0 && index == 0)
			{
				Game_Player.Tracked_item tr_item = get_item_at_index(index, out type);
				if (tr_item == null)
					return;
				Game_BaseItem item = tr_item.item;
				int actual_num = get_item_at_index(index, out type).num_item;
				int player_order = get_item_at_index(index, out type).player_that_order_index;
				int arrows_width = 3;
				// The width left over after splitting into thirds is shared as a margin on both
				// sides. Example: width 200 gives columns of 66 and sep_width 2.
				int sep_width = rect.width - arrows_width * (rect.width / arrows_width);
				rect.width /= arrows_width;
				if (type == 1)
				{
					// With several players, a tracked item ordered by another input index gets
					// that orderer's icon. Indexes 1 to 3 pick specific icons, and anything else
					// keeps the default.
					if (GameLogic.players.Length > 1 && player_order != input_index)
					{
						int index_icon_player = 884;
						switch (player_order)
						{
							case 1:
								index_icon_player = 900;
								break;
							case 2:
								index_icon_player = 852;
								break;
							case 3:
								index_icon_player = 868;
								break;
						}
						draw_icon(index_icon_player, rect.x, rect.y);
					}
				}
				else
				{
					// Order rows always carry the order symbol instead of a player icon.
					int order_symbol = 686;
					draw_icon(order_symbol, rect.x, rect.y);
				}
				rect.x += sep_width / 2;
				if (item._class == ItemType.achievement)
				{
					draw_icon_with_scale("achievements", new Point(32, 32), DataBase.achievements[item._item_id].icon_index, rect.x - 6, icony - 4, true, 0.75f);
					int text_width = rect.width * 3 - 48;
					if (touch_mode)
						text_width += 48;
					draw_text(rect.x + 24, rect.y, text_width, rect.height,item.@object.gameplay_name, (int)Control.AlignmentEnum.Left);
				}
				else
				{
					draw_item_name(item, rect.x, icony);
				}
				// Skips the name column and the middle column, so rect now covers the third
				// column, where the count and arrows go.
				rect.x += rect.width;
				rect.x += rect.width;
				Drawing.Bitmap iconset = Drawing.GraphicCache.system("IconSetSquared");

				if (!touch_mode)
				{
					if (item._class == ItemType.achievement)
					{
						// Achievements are toggled without arrows, so both are hidden. Only the
						// right arrow's position is still updated.
						arrows[1].x = x + rect.right - 24;
						arrows[1].y = y + rect.y;
						arrows[1].visible = false;
						arrows[0].visible = false;
						arrows[1].z = 105;
					}
					else
					{
						if (arrows != null)
						{
							if (arrows[0] != null)
							{
								arrows[0].x = x + rect.x;
								arrows[0].y = y + rect.y;
								// The left arrow shows only when the count can still go down, and
								// the right one only while it is below max_item.
								if (actual_num > 0)
								{
									arrows[0].visible = true;
								}
								else
								{
									arrows[0].visible = false;
								}
								arrows[0].z = 105;
							}
							if (arrows[1] != null)
							{
								arrows[1].x = x + rect.right - 24;
								arrows[1].y = y + rect.y;
								if (actual_num < max_item(item))
								{
									arrows[1].visible = true;
								}
								else
								{
									arrows[1].visible = false;
								}
								arrows[1].z = 105;
							}
						}
					}
				}
				if (item._class == ItemType.achievement)
				{
					// An achievement's 0/1 count is shown as one of two icons instead of a number.
					if (actual_num > 0)
					{
						draw_icon(1093, touch_mode ? rect.right - 24 : rect.right - 24, icony);
					}
					else
					{
						draw_icon(1095, touch_mode ? rect.right - 24 : rect.right - 24, icony);
					}
				}
				else
				{
					draw_text(rect, actual_num.ToString(), touch_mode ? (int)Control.AlignmentEnum.Right : (int)Control.AlignmentEnum.Center);
				}
			}
			else
			{
				if (index < tracked_Items.Count + myorders.Count)
				{
					// Unselected tracked and order rows are drawn in touch mode, or when there is
					// more than one selectable row. A lone unselected row in keyboard mode falls
					// through, finds no ingredient at a negative index, and draws nothing.
					if (!touch_mode && (tracked_Items.Count > 1 || myorders.Count > 0) || touch_mode)
					{
						Game_BaseItem item = get_item_at_index(index, out type).item;
						int actual_num = get_item_at_index(index, out type).num_item;
						int player_order = get_item_at_index(index, out type).player_that_order_index;

						if (type == 1)
						{
							if (GameLogic.players.Length > 1 && player_order != input_index)
							{
								int index_icon_player = 884;
								switch (player_order)
								{
									case 1:
										index_icon_player = 900;
										break;
									case 2:
										index_icon_player = 852;
										break;
									case 3:
										index_icon_player = 868;
										break;
								}
								draw_icon(index_icon_player, rect.x, icony);
							}
						}
						else
						{
							int order_symbol = 686;
							draw_icon(order_symbol, rect.x, rect.y);
						}
						int num_width = measure_text_ex(actual_num.ToString(), -1).max_x;
						if (item._class == ItemType.achievement)
						{
							draw_icon_with_scale("achievements", new Point(32, 32), DataBase.achievements[item._item_id].icon_index, rect.x - 6, icony - 4, true, 0.75f);
							draw_text(rect.x + 24, rect.y, rect.width - num_width - 24 - 10 - 36, rect.height, item.@object.gameplay_name, (int)Control.AlignmentEnum.Left);
						}
						else
						{
							draw_item_name(item, rect.x, icony);
						}
						string amount = actual_num.ToString();
						if (item._class == ItemType.achievement)
						{
							// Achievements show their step progress instead of the tracked count.
							amount = string.Format("{0}/{1}", GameLogic.achievements[(int)item._item_id].steps, GameLogic.achievements[(int)item._item_id].steps_max);
						}
						draw_text(rect, amount, (int)Control.AlignmentEnum.Right);
						rect.x += rect.width;
						return;
					}
				}
				// The first ingredient row gets a grey rule as a separator above the ingredient
				// section.
				if (index == tracked_Items.Count + myorders.Count)
				{
					contents.fill_rect(new Rect(rect.x, rect.y + 5, width, 2), (Microsoft.Xna.Framework.Color)new Base.Color(50, 50, 50));
				}
				icony += sep_between_ingredients;
				// Converts the row index into an ingredient index. The parameter is reassigned,
				// not the window's selection.
				index = index - (tracked_Items.Count + myorders.Count);
				if (draw_ingr_in_two_column)
				{
					// In two-column mode, row k shows ingredients 2k and 2k+1. Rows past half the
					// list find no ingredient and return.
					index *= 2;
					Rpg.Recipe.RecipeIngredient ing = ingredients.ElementAtOrDefault(index);
					if (ing == null)
						return;
					Rect new_rec = new Rect(rect.x, icony, rect.width / 2, rect.height);
					// Owned amounts are summed over the inventories of every battle actor in the
					// party.
					Game_Inventory[] invntory = party.battle_actors.Select((int id) => GameLogic.actors[id].inventory).ToArray();
					float ing_count = Game_Inventory.get_ingredient_count(invntory, ing);
					if (ing.type == Rpg.Recipe.IngredientType.ItemTag)
					{
						draw_icon(DataBase.system.terms.it_tags[ing.id].icon_index, new_rec.x, new_rec.y);
					}
					else
					{
						draw_item_icon(DataBase.items[ing.id], new_rec.x, new_rec.y, true);
					}
					new_rec.x += 30;
					new_rec.width -= 30;
					draw_text(new_rec, string.Format("{0}/{1}", ing_count, ing.count.ToString()), (int)Control.AlignmentEnum.Right);
					index += 1;
					ing = ingredients.ElementAtOrDefault(index);
					if (ing == null)
						return;
					Rect new_rec2 = new Rect(rect.x + rect.width / 2, icony, rect.width / 2, rect.height);
					invntory = party.battle_actors.Select((int id) => GameLogic.actors[id].inventory).ToArray();
					ing_count = Game_Inventory.get_ingredient_count(invntory, ing);
					if (ing.type == Rpg.Recipe.IngredientType.ItemTag)
					{
						draw_icon(DataBase.system.terms.it_tags[ing.id].icon_index, new_rec2.x, new_rec2.y);
					}
					else
					{
						draw_item_icon(DataBase.items[ing.id], new_rec2.x, new_rec2.y, true);
					}
					new_rec2.x += 30;
					new_rec2.width -= 30;
					draw_text(new_rec2, string.Format("{0}/{1}", ing_count, ing.count.ToString()), (int)Control.AlignmentEnum.Right);
				}
				else
				{
					Rpg.Recipe.RecipeIngredient ing = ingredients.ElementAtOrDefault(index);
					if (ing == null)
						return;
					Game_Inventory[] invntory = party.battle_actors.Select((int id) => GameLogic.actors[id].inventory).ToArray();
					float ing_count = Game_Inventory.get_ingredient_count(invntory, ing);
					// Gauge fill is owned over needed, capped at 1. Example: 3 of 5 owned gives
					// 0.6, and 7 of 5 gives 1.
					float ratio = ing_count < ing.count ? ing_count / (float)ing.count : 1.0f;

					if (ing.count > 0)
					{
						draw_gauge(rect.x + 24 + 10 - 4, icony + 3, rect.width + 4, ratio, new Base.Color(0, 255, 0), new Base.Color(0, 255, 0));
					}
					int strwidth = 0;
					if (ing.count > 0)
					{
						strwidth = measure_text_ex(string.Format("{0}/{1}", ing_count, ing.count.ToString()), -1).max_x;
					}
					else
					{
						strwidth = measure_text_ex("-", -1).max_x;
					}

					if (ing.type == Rpg.Recipe.IngredientType.ItemTag)
					{
						draw_icon(DataBase.system.terms.it_tags[ing.id].icon_index, rect.x, icony);
					}
					else
					{
						Item asd = null;
						if (DataBase.all_items.TryGetValue(ing.id, out asd))
						{
							draw_item_icon(asd, rect.x, icony, true);
						}
					}
					// The ingredient name is drawn only with big buttons. Otherwise the row shows
					// just the icon, gauge and amount.
					if (big_buttons)
					{
						draw_text(rect.x + 24 + 10, icony, rect.width - 24 - 10 - strwidth, rect.height, ing.get_name_index(), (int)Control.AlignmentEnum.Left);
					}
					// A zero requirement comes from a tracked item whose count is 0, so the row
					// shows "-" instead of a fraction.
					if (ing.count > 0)
					{
						draw_text(rect.x, icony, rect.width, rect.height, string.Format("{0}/{1}", ing_count, ing.count.ToString()), (int)Control.AlignmentEnum.Right);
					}
					else
					{
						draw_text(rect.x, icony, rect.width, rect.height, "-", (int)Control.AlignmentEnum.Right);
					}
				}
				rect.x += rect.width;
			}
		}

		internal override void process_ok()
		{
			// Zero-count tracked entries are dropped before the handler runs, so confirming and
			// cancelling both leave only entries that are still wanted.
			remove_if_no_elem();
			call_ok_handler();
		}

		void remove_if_no_elem()
		{
			for (int i = 0; i < tracked_Items.Count; i++)
			{
				if (tracked_Items[i].num_item == 0)
				{
					tracked_Items.RemoveAt(i);
					i--;
				}
			}
		}

		internal override void process_cancel()
		{
			remove_if_no_elem();
			Sound.play_ok(); ;
			call_cancel_handler();
		}

		internal int cursor_width
		{
			get
			{
				return width;
			}
		}

		internal int cursor_x
		{
			get
			{
				return contents_width - cursor_width - 6;
			}
		}

		internal override bool cursor_pagedown()
		{
			// Page down is clamped to the last selectable row, so the cursor never lands on an
			// ingredient row.
			select(Math.Min(_index + page_item_max, tracked_Items.Count + myorders.Count - 1));
			return true;
		}

		internal override int page_row_max
		{
			get
			{
				return tracked_Items.Count + myorders.Count;
			}
		}

		internal override bool cursor_pageup()
		{
			select(Math.Max(_index - page_item_max, 0));
			return true;
		}
		public override void select(int iindex)
		{
			base.select(iindex);
		}

		internal override void cursor_up(bool wrap)
		{
			// Row 0 wraps to the last selectable row only when wrap is set. Otherwise the index
			// moves up, clamped at 0, and the window redraws because the selected row's layout
			// differs.
			if (index == 0 & wrap)
			{
				if (wrap)
				{
					index = tracked_Items.Count + myorders.Count - 1;
				}
			}
			else
			{
				index = Math.Max(0, index - 1);
			}
			refresh();
		}
		internal override void cursor_down(bool wrap)
		{
			// From the last selectable row, the cursor wraps to row 0 only when wrap is set.
			// Otherwise it moves down, clamped to the last selectable row.
			if (index >= tracked_Items.Count + myorders.Count - 1)
			{
				if (wrap)
				{
					index = 0;
				}
			}
			else
			{
				index = Math.Min(tracked_Items.Count + myorders.Count - 1, index + 1);
			}

			refresh();
		}

		internal override void cursor_left(bool wrap)
		{
			change_number(-1, wrap);
		}

		internal override void cursor_right(bool wrap)
		{
			change_number(1, wrap);

		}
		/// <summary>
		/// Adds amount to the count of the selected row, wraps it or clamps it to 0..max_item, then
		/// plays a sound and redraws only if the value changed.
		/// </summary>
		public void change_number(int amount, bool wrap)
		{
			if (index > tracked_Items.Count + myorders.Count - 1 || index < 0)
			{
				string s = "None";
				if (tracked_Items.Count > 0)
				{
					s = string.Join(",", tracked_Items.Select(x => x.ToString()));
				}
				throw new Exception(string.Format("Index was {0}, tracked items were {1} : {2} , {3}", index, tracked_Items.Count, s, tracked_Items[0].num_item));
			}

			int original = 0;
			int new_num = 0;
			Game.Game_BaseItem tr_item = null;
			if (index >= 0 && index < tracked_Items.Count)
			{
				tr_item = tracked_Items[index].item;
				original = tracked_Items[index].num_item;
				new_num = tracked_Items[index].num_item + amount;
				// Going past the cap: a row already at the cap wraps to 0 if wrap is set or the
				// item is an achievement. Otherwise the count is clamped and the buzzer plays.
				// Example: an achievement at 1 pressed right becomes 0, and a normal item at 25
				// without wrap stays at 25.
				if (new_num > max_item(tr_item))
				{
					if (original == max_item(tr_item))
					{
						if (wrap || tr_item._class == ItemType.achievement)
						{
							new_num = 0;
						}
						else
						{
							new_num = max_item(tr_item);
							// buzzer_played is set here but never cleared in this method, so
							// repeated clamping in one held press buzzes once.
							if (!buzzer_played)
							{
								Sound.play_buzzer();
							}
							buzzer_played = true;
						}
					}
					else
					{
						new_num = max_item(tr_item);
						if (!buzzer_played)
						{
							Sound.play_buzzer();
						}
						buzzer_played = true;
					}
				}
				else if (new_num < 0)
				{
					if (original == 0)
					{
						// Going below zero from 0 wraps to the cap for achievements or when wrap
						// is set. Example: an achievement at 0 pressed left becomes 1.
						if (wrap || tr_item._class == ItemType.achievement)
						{
							new_num = max_item(tr_item);
						}
						else
						{
							new_num = 0;
							if (!buzzer_played)
							{
								Sound.play_buzzer();
							}
							buzzer_played = true;
						}
					}
					else
					{
						new_num = 0;
						if (!buzzer_played)
						{
							Sound.play_buzzer();
						}
						buzzer_played = true;
					}
				}
				tracked_Items[index].num_item = new_num;
			}
			else
			{
				// Order rows follow the tracked rows. They wrap only with wrap set and give no
				// special case to achievements.
				int index1 = (index - tracked_Items.Count);
				tr_item = myorders[index1].item;
				original = myorders[index1].num_item;
				new_num = myorders[index1].num_item + amount;
				if (new_num > max_item(tr_item))
				{
					if (original == max_item(tr_item) & wrap)
					{
						new_num = 0;
					}
					else
					{
						new_num = max_item(tr_item);
						if (!buzzer_played)
						{
							Sound.play_buzzer();
						}
						buzzer_played = true;
					}
				}
				else if (new_num <= 0)
				{
					if (original == 0 & wrap)
					{
						new_num = max_item(tr_item);
					}
					else
					{
						new_num = 0;
						if (!buzzer_played)
						{
							Sound.play_buzzer();
						}
						buzzer_played = true;
					}
				}
				myorders[index1].num_item = new_num;
			}
			// Only a real change plays the cursor sound and redraws. A clamped press gets just the
			// buzzer.
			if (original != new_num)
			{
				Sound.play_cursor(player_index);
				refresh();
			}
		}
		/// <summary>
		/// Merges the ingredients of every non-achievement tracked item into one list, each
		/// weighted by that item's count.
		/// </summary>
		public static List<Rpg.Recipe.RecipeIngredient> find_all_ingredients_from_items(List<Game_Player.Tracked_item> tracked_Items)
		{
			List<Rpg.Recipe.RecipeIngredient> ingredients = new List<Rpg.Recipe.RecipeIngredient>();
			foreach (Game_Player.Tracked_item track in tracked_Items)
			{
				if (track.item._class != ItemType.achievement)
				{
					Rpg.BaseItem item = track.item.@object;
					// Only ingredients in Normal, Primary and Secondary recipe slots are counted.
					List<Rpg.Recipe.RecipeIngredient> ingr_list = track.item.@object.get_recipe().ingredients.Select(x => x).Where(x => x.slot_type == Rpg.Recipe.RecipeSlotType.Normal || x.slot_type == Rpg.Recipe.RecipeSlotType.Primary || x.slot_type == Rpg.Recipe.RecipeSlotType.Secondary).ToList();
					Queue<int> varialbe_ingredientQueue = new Queue<int>();
					if (track.item.crafted_properties != null)
					{
						// A crafted item's nonzero variable ingredient ids are queued in order;
						// zero entries are skipped.
						foreach (int item_pl in track.item.crafted_properties.variable_ingredients)
						{
							if (item_pl != 0)
							{
								varialbe_ingredientQueue.Enqueue(item_pl);
							}
						}
					}

					int ingredient_factor = 1;
					// In unbreakable mode, equipment that has durability needs twice the
					// ingredients.
					if (GameLogic.IsUnbreakableMode && item is EquipItem && (item as EquipItem).base_max_durability > 0)
					{
						ingredient_factor *= 2;
					}
					foreach (Rpg.Recipe.RecipeIngredient ingredient in ingr_list)
					{
						int actual_itemid = ingredient.id;
						Rpg.Recipe.IngredientType type = Rpg.Recipe.IngredientType.Item;
						// A tag ingredient on a crafted item takes the next queued concrete id and
						// is counted as an Item. When the queue runs out, the rest of that recipe
						// is skipped. An uncrafted item keeps the tag as it is.
						if (ingredient.type == Rpg.Recipe.IngredientType.ItemTag)
						{
							if (track.item.crafted_properties != null)
							{
								if (varialbe_ingredientQueue.Count() > 0)
								{
									actual_itemid = varialbe_ingredientQueue.Dequeue();
								}
								else
								{
									break;
								}
							}
							else
							{
								type = Rpg.Recipe.IngredientType.ItemTag;
							}
						}
						Rpg.Recipe.RecipeIngredient existing_ing = ingredients.Find((Rpg.Recipe.RecipeIngredient x) => x.id == actual_itemid && x.type == type);
						// Needed amount is recipe count times the factor times the tracked count.
						// Example: 2 per craft, factor 2 and 3 tracked give 12. A tracked count of
						// 0 still adds a zero-count entry.
						int fact = ingredient.count * ingredient_factor;
						if (existing_ing != null)
						{
							foreach (Rpg.Recipe.RecipeIngredient ing in ingredients)
							{
								if (actual_itemid == ing.id)
								{
									ing.count += fact * track.num_item;
								}
							}
						}
						else
						{
							ingredients.Add(new Rpg.Recipe.RecipeIngredient() { id = actual_itemid, count = fact * track.num_item, type = type });
						}
					}
				}
			}
			return ingredients;
		}
	}
}
