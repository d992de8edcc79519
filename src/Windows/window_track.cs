/*
 * Shows one player's tracking list in three stacked sections: tracked achievements with step
 * progress, other tracked items with their counts, and the summed recipe ingredients of those
 * items against what the party's battle actors carry. The constructor and refresh split
 * player.tracked_Items into achievement and non-achievement lists, and
 * find_all_ingredients_from_items rebuilds the ingredient totals. initialize uses these to size
 * the window, and draw_item uses them to map a row index to a section. reposition switches between
 * a 206-wide and a 116-wide layout and picks a screen area from the input index, player count and
 * crafting flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    public class Window_Track : Window_Selectable
    {
		/// <summary>
		/// Rebuilt from scratch by every find_all_ingredients_from_items call, with one entry per
		/// distinct id and type.
		/// </summary>
		private List<Recipe.RecipeIngredient> ingredients = new System.Collections.Generic.List<Recipe.RecipeIngredient>();
		private List<Game_Player.Tracked_item> tracked_Items = new List<Game_Player.Tracked_item>();
		private List<Game_Player.Tracked_item> achievement_Items = new List<Game_Player.Tracked_item>();
		/// <summary>
		/// Extra gap in pixels between the last tracked item row and the first ingredient row.
		/// </summary>
		private int sep_between_ingredients = 10;

        public Window_Track() { }
		
        public Window_Track(int player_index,Viewport vp)
        {
            // 206 is the wide layout and 116 the narrow one; reposition and draw_item test width
            // against 206 to choose between them.
            int win_w = 206;
			this.player_index = player_index;
            set_multiplayer_opacity();
			// The frame background is hidden; refresh fills the contents with its own background
			// colour instead.
			back_opacity = 0;
			if (GameLogic.options.zoom_ui)
			{
				win_w = 116;
			}
			
			foreach (var trackedItem in player.tracked_Items)
			{
				if (trackedItem.item._class == ItemType.achievement)
				{
					achievement_Items.Add(trackedItem);
				}
				else
				{
					tracked_Items.Add(trackedItem);
				}
			}
			


            initialize(win_w);
			// initialize ends with openness 0, so it is set back to 255 here to leave the window
			// showing.
			viewport = vp;
			z = 99;
			openness = 255;
        }
        public void reposition(
            int quickslot_x, int quickslot_w,
            bool for_crafting_or_achi,
            bool scene_open_positionate_right = false,
            int shift_pos_y = 0)
        {
			openness = 255;
            var display_pos_y = 6;  // 화면 상단의 6픽셀 아래
            var input_num = InputManager.player_to_input_index[player_index];
            // palyer_count > 2 to avoid quest window and achievement window overlapping.
			// and 상시 좁은 윈도우로 조정.
            var player_shift_offset = 116;		// Window_Track min width
            var player_shift_cond = GameLogic.options.zoom_ui;
            // && binds before ||, so the narrow layout applies whenever zoom_ui is on, or with
            // more than two players while crafting or showing achievements.
            if (GameLogic.players.Length > 2 && for_crafting_or_achi || player_shift_cond)
            {
                // Contents are rebuilt only when the width actually crosses the 206 threshold,
                // since create_contents and refresh must follow any width change to keep the
                // bitmap matching the window.
                if (width >= 206)  // 네 방향으로 Track 창이 겹치지 않도록
                {
                    width = player_shift_offset;
                    create_contents();
                    refresh();
                }
            }
            else
            {
                if (width < 206)
                {
                    width = 206;
                    create_contents();
                    refresh();
                }
            }

            Vector2 pos = Vector2.Zero;
            // Each input index gets its own area so several players' lists do not overlap; with
            // more than two players and for_crafting_or_achi, indices 0 to 3 take the top-left,
            // top-right, bottom-left and bottom-right quadrants touching the screen centre.
            switch (input_num)
            {
                case 0:
                    if (GameLogic.players.Length == 1)
                    {
                        // 1인 플레이 시엔 QuickParty를 우아래에 떨어뜨림.
                        if (InputManager.touch_friendly_ui && !scene_open_positionate_right)
                        {
                            // Touch layout puts the window just left of the quick rectangle with a
                            // 16-pixel gap; e.g. quick x 800, width 116 and zoom 1 give x 668.
                            // Widths are multiplied by zoom here because these are screen
                            // positions, mapped back through the inverse transform below.
                            pos.X = GameLogic.rectangle_quick.x-12 - 4 - (int)(width * viewport.zoom);
							pos.Y = GameLogic.rectangle_quick.y - (11) * viewport.zoom; //idk why shifting makes the tracked ui below where I pointed. So I shift it back when print
                        }
                        else if (scene_open_positionate_right && !for_crafting_or_achi)
                        {
							// Right edge minus the top safe-zone offset minus the scaled width;
							// the half-width terms on the next line cancel, so x is this value
							// truncated.
							float screen_shift = PELRILOR.Base.GraphicSettings.render_width - PELRILOR.Base.GraphicSettings.safezone_offset_top_px - ((float)width * viewport.zoom); 
							pos.X = (int)(screen_shift - PELRILOR.Base.GraphicSettings.render_width/2f+PELRILOR.Base.GraphicSettings.render_width/2f);
							pos.Y = GameLogic.rectangle_quick.y - (11) * viewport.zoom; //idk why shifting makes the tracked ui below where I pointed. So I shift it back when print
                        }
                        else if (scene_open_positionate_right && for_crafting_or_achi)
                        {
                            //크래프팅 창을 띄우면 화면 왼아래
							var xr_coord = (0) * viewport.zoom;
							// Bottom-left corner, keeping the scaled height on screen.
							var yd_coord = (PELRILOR.Base.GraphicSettings.render_height-height * viewport.zoom);
							pos.X = (int)(xr_coord-PELRILOR.Base.GraphicSettings.render_width / 2f + PELRILOR.Base.GraphicSettings.render_width / 2f);
							pos.Y = (int)yd_coord;
                        }
                        else
                        {
							// Default single-player spot: bottom-right corner at scaled size.
							var xr_coord = PELRILOR.Base.GraphicSettings.render_width - ((float)width * viewport.zoom);
							var yd_coord = (PELRILOR.Base.GraphicSettings.render_height-height * viewport.zoom);
							pos.X = (int)(xr_coord-PELRILOR.Base.GraphicSettings.render_width / 2f + PELRILOR.Base.GraphicSettings.render_width / 2f);
							pos.Y = (int)yd_coord;
                        }
                    }
                    else if (GameLogic.players.Length == 2 && InputManager.player_to_input_index[1] == 1)
                    {
                        // 2인 플레이 && 플레이어2(InputManager.player_to_input_index[1] == 1) 라면
                        pos.X = 0;
                        // With two players and the second on input 1, this input-0 player takes
                        // the bottom-left corner while case 1 takes bottom-right.
                        pos.Y = (PELRILOR.Base.GraphicSettings.render_height - height);
                    }
                    else if (for_crafting_or_achi)
                    {
						pos.X = (PELRILOR.Base.GraphicSettings.render_width/2 - width);
						pos.Y = PELRILOR.Base.GraphicSettings.render_height / 2 - height;
                    }
                    else // 퀘스트나 업적과 가리지 않도록 Distribution QuickParty 보호구역으로
                    {
                        // Top row, immediately right of the quick slot area, 6 pixels down.
                        pos.X = quickslot_x + quickslot_w;
                        pos.Y = display_pos_y;
                    }
                    break;
                case 1:
                    if (GameLogic.players.Length <= 2)
                    {
                        pos.X = PELRILOR.Base.GraphicSettings.render_width - width;
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height - height;
                    }
                    else if (for_crafting_or_achi)
                    {
                        pos.X = PELRILOR.Base.GraphicSettings.render_width /2;
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height / 2 - height;
                    }
                    else // 퀘스트나 업적과 가리지 않도록 Distribution QuickParty 보호구역으로
                    {
                        // Top-right, left of a quick slot strip of the given width.
                        pos.X = PELRILOR.Base.GraphicSettings.render_width - quickslot_w - width;
                        pos.Y = display_pos_y;
                    }
                    break;
                case 2:
                    if (for_crafting_or_achi)
                    {
                        pos.X = PELRILOR.Base.GraphicSettings.render_width / 2 - width;
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height / 2;
                    }
                    else // 퀘스트나 업적과 가리지 않도록 Distribution QuickParty 보호구역으로
                    {

                        pos.X = (quickslot_x + quickslot_w);
                        // Bottom row, 6 pixels above the edge.
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height - height - display_pos_y;
                    }

                    break;
                case 3:
                    if (for_crafting_or_achi)
                    {
                        pos.X = PELRILOR.Base.GraphicSettings.render_width / 2;
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height / 2;
                    }
                    else // 퀘스트나 업적과 가리지 않도록 Distribution QuickParty 보호구역으로
                    {

                        pos.X = PELRILOR.Base.GraphicSettings.render_width - quickslot_w - width;
                        pos.Y = PELRILOR.Base.GraphicSettings.render_height - height - display_pos_y;
                    }
                    break;
            }
            // shift_pos_y moves the final position up by that many pixels.
            pos.Y -= shift_pos_y;

            // 최종적으로 x, y를 할당하기 전에 zoom_ui가 켜진 상태라면 업데이트
            if (viewport != null && viewport.zoom > 1f)
            {
                // With zoom above 1 the screen position is mapped back through the viewport's
                // inverse draw transform, so the window lands at the computed screen spot once
                // drawn zoomed.
                pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
            }

            // assign calculated x, y to this object property
            this.x = (int)pos.X;
            this.y = (int)pos.Y;
        }
        public virtual void initialize(int width)
        {
            find_all_ingredients_from_items();
            int visible_items = 0;
            if (player.tracked_Items != null)
            {
                // Counts every tracked item, achievements included, because each takes one row.
                visible_items = player.tracked_Items.Count();
            }
            int item_height = visible_items * 24;
            int ingredient_height = ingredients.Count * 24;
            int quest_padding = 4;

            // Rows are 24 pixels each, plus the ingredient gap, spacing between rows, padding on
            // both sides and 4 more; e.g. 2 tracked items and 3 ingredients give 48 + 72 + 10 + 4
            // * spacing_vertical + 2 * padding + 4.
            int h = item_height + ingredient_height + sep_between_ingredients + spacing_vertical * (ingredients.Count + visible_items - 1) + 2 * padding + quest_padding;

            initialize(0, 0, width, h);
            refresh();
            openness = 0;
        }
        internal virtual int window_width { get { return (viewport_width - 128); } }
        internal int window_height { get { return fitting_height(visible_line_number); } }
        internal int visible_line_number { get { return 4; } }
        internal override int item_max
        {
            get
            {
                int count = 0;
                if (player.tracked_Items != null)
                {
                    // Zero rows when tracked_Items is null; otherwise one row per tracked item and
                    // one per distinct ingredient.
                    count = player.tracked_Items.Count() + ingredients.Count;
                }
                return count;
            }
        }
        public override void refresh()
        {
			// The split is redone on each refresh so new or removed tracked items show up without
			// rebuilding the window.
			achievement_Items.Clear();
			tracked_Items.Clear();

			foreach (var trackedItem in player.tracked_Items)
			{
				if (trackedItem.item._class == ItemType.achievement)
				{
					achievement_Items.Add(trackedItem);
				}
				else
				{
					tracked_Items.Add(trackedItem);
				}
			}
			
			if (disposed) { throw new System.InvalidOperationException("Cannot refresh a disposed window, check that you are not keeping references to this object after disposing"); }
            find_all_ingredients_from_items();
            // The contents bitmap is recreated when its height no longer matches contents_height,
            // and a missing texture after that is an error; a missing texture at the right height
            // is logged and recreated instead.
            if (this.contents.height != this.contents_height)
            {
                create_contents();
                
                if (contents.has_texture == false) throw new System.InvalidOperationException("Contents texture is null after create_contents()");
            }
            else if (contents.has_texture == false)
            {
                MyDebug.LogMessage(LogType.Warning, string.Format("Window_Track Contents texture is null (contents.disposed? {0})", contents.disposed));
                this.create_contents();
            }



            // Clears to colour (16, 16, 16) with fourth component 164, which serves as this
            // window's background since back_opacity is 0.
            contents.clear(new PELRILOR.Base.Color(16f, 16f, 16f, 255 - 91));
            draw_all_items();
        }
        internal override void draw_item(int index)
        {
            var rect = item_rect_for_text(index);
            // Below 206 the compact layout is used: icon plus count, with no gauge or name.
            bool small_cond = (width < 206);
            int input_num = InputManager.player_to_input_index[player_index];
            if (index < player.tracked_Items.Count())
            {
                Game_BaseItem item = null;
                // Achievement rows come first, followed by the remaining tracked items in their
                // original order.
                if (index < achievement_Items.Count())
                {
                    var trackedItem = achievement_Items.ElementAtOrDefault(index);

                    if (trackedItem == null)
                    {
                        throw new NullReferenceException(string.Format
                            ("track item in index = {0} achiitem in 0 {1}",
                            index, achievement_Items[0].item));
                    }
                    item = trackedItem.item;
                    var player_order_from_mine = trackedItem.player_that_order_index;
                    var num_item_or_step = trackedItem.num_item;

                    if (small_cond)
                    {
						// The achievement icon is drawn at 0.75 scale from 6 pixels left and 4
						// pixels up of the row, then the text area is pushed 30 pixels right past
						// it.
						int padd = 6;
						//draw image
						draw_icon_with_scale("achievements", new Microsoft.Xna.Framework.Point(32, 32),
							DataBase.achievements[item._item_id].icon_index, rect.x-padd, rect.y-padd+2,true,scale:0.75f);
						rect.x += 30;
						rect.width -= 30;
						// Step text reads steps/steps_max from the live achievement state, e.g.
						// "3/10".
						var step_frac = string.Format("{0}/{1}",GameLogic.achievements[(int)item._item_id].steps,GameLogic.achievements[(int)item._item_id].steps_max);
						// draw num_step
						draw_text(rect, step_frac, 2);
                    }
                    else
                    {
						int padd = 6;
						//draw image
						draw_icon_with_scale("achievements", new Microsoft.Xna.Framework.Point(32, 32),
							DataBase.achievements[item._item_id].icon_index, rect.x-padd, rect.y-padd+2,true,scale:0.75f);

						//gauge;
						var gauge_per = (GameLogic.achievements[(int)item._item_id].steps < GameLogic.achievements[(int)item._item_id].steps_max ?
							(float)GameLogic.achievements[(int)item._item_id].steps/(float)GameLogic.achievements[(int) item._item_id].steps_max : 1);
                        // The gauge runs from 32 pixels in to 32 pixels before the right edge; its
                        // fill is steps / steps_max capped at 1, e.g. 3 of 4 gives 0.75, and 0 of
                        // 0 gives 1 without dividing.
                        draw_gauge(rect.x+32, rect.y, rect.width-64, gauge_per,new PELRILOR.Base.Color(0.0f,255.0f,0.0f),new PELRILOR.Base.Color(0.0f,255.0f,0.0f));
						var step_frac = string.Format("{0}/{1}",GameLogic.achievements[(int)item._item_id].steps,GameLogic.achievements[(int)item._item_id].steps_max);
						// draw num_step
						draw_text(rect, step_frac, 2);
                    }
                }
                else
                {
                    // Row index minus the achievement count gives the position in tracked_Items;
                    // e.g. with 2 achievements, row 3 is tracked item 1.
                    int item_index = index - achievement_Items.Count();
                    var trackedItem = tracked_Items.ElementAtOrDefault(item_index);
                    if (trackedItem == null)
                    {

                        throw new NullReferenceException(string.Format
                            ("track item in index = {0}, player.tracked_items.count {1}, tracked_items {2}, item_max {3}",
                            index, player.tracked_Items.Count, tracked_Items.Count, item_max));
                    }
                    item = trackedItem.item;
                    var player_order_from_mine = trackedItem.player_that_order_index;
                    var num_item_or_step = trackedItem.num_item;
                    PELRILOR.Windows.Window_Base.ensure_item_icon_ready(item);

                    if (small_cond)
                    {

                        // In multiplayer a marker icon shows which other input index ordered the
                        // item; none is drawn for the player's own orders.
                        if (GameLogic.players.Length > 1)
                        {
                            // show current player as well
                            if (player_order_from_mine != input_num)
                            {
                                int player_num_index = 884;
                                switch (player_order_from_mine)
                                {
                                    case 1:
                                        // Marker icon index: 884 for order 0, 900 for 1, 852 for
                                        // 2, 868 for 3.
                                        player_num_index = 884 + 16;
                                        break;
                                    case 2:
                                        player_num_index = 884 - 32;
                                        break;
                                    case 3:
                                        player_num_index = 884 + 16 - 32;
                                        break;
                                }
                                draw_icon(player_num_index, rect.x, rect.y);
                            }
                        }

                        //icon
                        draw_item_icon(item, rect.x, rect.y, true, true);
						rect.x += 30;
						rect.width -= 30;
                        //number
                        var text = string.Format("{0}", num_item_or_step);
                        draw_text(rect, text, 2);
                    }
					else
                    {
						int col_num = 6;
						// The wide layout splits the row into 6 equal columns and centres them
						// with the leftover pixels; e.g. width 190 gives columns of 31 and moves x
						// right by 2.
						int extra_w = rect.width-col_num*(rect.width/col_num);
						rect.width /= col_num;
						rect.x += extra_w / 2;

						if (GameLogic.players.Length > 1)
						{
							// show current player as well
							if (player_order_from_mine != input_num)
							{
								int player_num_index = 884;
								switch (player_order_from_mine)
								{
									case 1:
										player_num_index = 884 + 16;
										break;
									case 2:
										player_num_index = 884 - 32;
										break;
									case 3:
										player_num_index = 884 + 16 - 32;
										break;
								}
								draw_icon(player_num_index, rect.x, rect.y);
							}
						}

						//icon
						draw_item_name(item, rect.x, rect.y, true, rect.width * 5);
						rect.x += rect.width * 5;
						//number
						var text = string.Format("{0}", num_item_or_step);
						draw_text(rect, text, 2);
						rect.x += rect.width;	

					}
                }
            }
            else
            {
                if (index == player.tracked_Items.Count)
                {
                    // The first ingredient row gets a 2-pixel full-width separator at its top, and
                    // every ingredient row is then moved down by the 10-pixel gap.
                    contents.fill_rect(new Rect(0, rect.y, width, 2), (Microsoft.Xna.Framework.Color)new PELRILOR.Base.Color(50, 50, 50));
                }
                rect.y += sep_between_ingredients;

                index -= player.tracked_Items.Count;
                var ingredient = ingredients.ElementAtOrDefault(index);
                // Rows past the end of the ingredient list draw nothing.
                if (ingredient == null)
                {
                    return;
                }
                var inventories = party.battle_actors.Select(id => GameLogic.actors[id].inventory).ToArray();
                // The held count sums across the inventories of the party's battle actors.
                float count = Game_Inventory.get_ingredient_count(inventories, ingredient);
                if (small_cond)
                {
                    if (ingredient.type == Recipe.IngredientType.ItemTag)
                    {
                        draw_icon(DataBase.system.terms.it_tags[ingredient.id].icon_index, rect.x, rect.y);
                    }
                    else
                    {
                        draw_item_icon(DataBase.items[ingredient.id], rect.x, rect.y, true);
                    }
                    rect.x += 30;
                    rect.width -= 30;

                    draw_text(rect, string.Format("{0}/{1}", count, ingredient.count.ToString()), 2);
                }
                else
                {
                    if (ingredient.type == Recipe.IngredientType.ItemTag)
                    {
                        draw_icon(DataBase.system.terms.it_tags[ingredient.id].icon_index, rect.x, rect.y);
                    }
                    else
                    {
                        Item item_instance = null;
                        // The wide layout looks item ingredients up in DataBase.all_items and
                        // skips the icon for an unknown id, while the compact layout indexes
                        // DataBase.items directly.
                        if (DataBase.all_items.TryGetValue(ingredient.id, out item_instance))
                        {
                            draw_item_icon(item_instance, rect.x, rect.y, true);
                        }
                    }
                    // Fill is held over needed, capped at 1; e.g. 3 of 5 gives 0.6.
                    float percent = count < ingredient.count ?
                        (float)count / (float)ingredient.count : 1;
                    draw_gauge(rect.x + 32, rect.y, rect.width - 32 * 2, percent,
                        new PELRILOR.Base.Color(0.0f, 255.0f, 0.0f), new PELRILOR.Base.Color(0.0f, 255.0f, 0.0f));

                    draw_text(rect, string.Format("{0}/{1}", count, ingredient.count.ToString()), 2);
                }
            }
        }
        private void find_all_ingredients_from_items()
        {
            ingredients = new List<Recipe.RecipeIngredient>();
            // A null or empty tracking list leaves ingredients empty.
            if (player.tracked_Items == null || player.tracked_Items.Count <= 0) return;

            foreach (Game_Player.Tracked_item item in player.tracked_Items)
            {
                if (item.item._class == ItemType.achievement)
                {
                    // Achievements are skipped and add no ingredients.
                    continue;
                }
                var entity = item.item.@object;
                // Only Normal, Primary and Secondary slot ingredients count toward the totals.
                var listed = entity.get_recipe().ingredients
                    .Select(x => x)
                    .Where(x => x.slot_type == Recipe.RecipeSlotType.Normal
                             || x.slot_type == Recipe.RecipeSlotType.Primary
                             || x.slot_type == Recipe.RecipeSlotType.Secondary)
                    .ToList();


                // For a crafted item, its nonzero variable ingredient ids are queued in order and
                // replace the recipe's tag ingredients one by one.
                Queue<int> variableIngredints = new Queue<int>();
                CraftedProperties cProp = item.item.crafted_properties;
                if (cProp != null)
                {
                    foreach (int variableIngreId in cProp.variable_ingredients)
                    {
                        if (variableIngreId != 0)
                        {
                            variableIngredints.Enqueue(variableIngreId);
                        }
                    }
                }

                int dura_recover_scale = 1;
                if (GameLogic.IsUnbreakableMode)
                {
                    if (entity is EquipItem)
                    {
                        if ((entity as EquipItem).base_max_durability > 0)
                        {
                            // In unbreakable mode, equipment with a base durability above 0 needs
                            // twice every ingredient.
                            dura_recover_scale *= 2;
                        }
                    }
                }
                foreach (var ingreInListed in listed)
                {
                    int actual_itemid = ingreInListed.id;
                    var type = Recipe.IngredientType.Item;
                    if (ingreInListed.type == Recipe.IngredientType.ItemTag)
                    {
                        if (cProp != null)
                        {
                            // Once the crafted item's queue is empty, break stops all of that
                            // item's remaining ingredients, not only the tag ones.
                            if (variableIngredints.Count <= 0) break;
                            actual_itemid = variableIngredints.Dequeue();
                        }
                        else
                        {
                            // Without crafted properties the ingredient stays a tag entry.
                            type = Recipe.IngredientType.ItemTag;
                        }
                    }
                    var recipeIngre = ingredients.Find(x => { return x.id == actual_itemid && x.type == type; });
                    // The per-recipe amount is multiplied by how many are tracked; e.g. 3 wood,
                    // unbreakable equipment and num_item 2 add 3 * 2 * 2 = 12.
                    int amount = dura_recover_scale * ingreInListed.count;
                    if (recipeIngre != null)
                    {
                        foreach (Recipe.RecipeIngredient ingredient in ingredients)
                        {
                            if (actual_itemid == ingredient.id && ingredient.type == type)
                            {
                                // Entries with matching id and type are merged by summing; they
                                // are new objects created below, so the recipe's own ingredient
                                // records are never changed.
                                ingredient.count += amount * item.num_item;
                            }


                        }
                        continue;
                    }
                    ingredients.Add(new Recipe.RecipeIngredient
                    {
                        id = actual_itemid,
                        count = amount * item.num_item,
                        type = type,
                        slot_type = ingreInListed.slot_type
                    });
                }
            }
        }
    }
}
