/*
 * Builds a popup that summarises collection progress: guardian defeats, four rows of recipe icons,
 * islands found and completed, party tools and held copies of one item. The from_inventory flag
 * picks one of two modes. Opened from the inventory, it shows one player's current totals and lets
 * owned tools and recipes be dropped as map loot. As a summary, it shows earlier totals (merged
 * across players in multiplayer) and replays what was gained: the control builders fill
 * controls_to_animate, and update steps AnimationProcedure one frame at a time to reveal each
 * queued control and count up the island numbers. Accept on the recipe grid enters an inspect mode
 * in which one row's icons become selectable, and closing a summary commits its statistics with
 * AddToTotal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows
{
    public class Window_ProgressCompletion : Window_DB_Popup
    {
        /// <summary>
        /// Each guardian has a pair of icon ids. The first (defeated) id is shown when its
        /// statistic had steps before this session, and the second otherwise.
        /// create_iconValue_from_stat_animated chooses between them, and AnimationProcedure
        /// switches a guardian counted today to the first.
        /// </summary>
        private const int takittou_defeated_icon_id = 493;
        private const int takittou_icon_id = 1711;
        private const int kalimera_defeated_icon_id = 495;
        private const int kalimera_icon_id = 1712;
        private const int solomon_defeated_icon_id = 605;
        private const int solomon_icon_id = 1710;
        /// <summary>
        /// Placeholder drawn for a recipe that is unowned, has no item, or is still waiting for its
        /// reveal in AnimationProcedure.
        /// </summary>
        private const int icon_recipe_missing = 1704;

        /// <summary>
        /// Placeholder icons for the tool slots. A slot shows one when its tool was not obtained
        /// before and cannot be dropped, and drop_tool puts it back after a tool is dropped.
        /// </summary>
        int icon_map_missing = 1705;
        int icon_spyglass_missing = 1707;
        int icon_compass_missing = 1706;
        int icon_featherfall_missing = 1706;
        int icon_toolbox_missing = 1708;
        int icon_floor_tools_missing = 1709;

        /// <summary>
        /// Pauses are counted in update calls, because AnimationProcedure yields once per frame.
        /// terminate halves every pause while the animation runs. show_feedback_pause starts at
        /// zero, so no frames pass between the banner and the particle effect.
        /// </summary>
        int show_effect_pause = 60;
        int show_feedback_pause;
        int number_pause = 10;
        int long_number_pause = 30;
        int[] valid_recipe_icons = new int[] { 646, 576, 648, 647 };
        public Control_Button close_button;
        internal Control_SpriteGrid grid;
        private const int max_recipe_rows = 4;
        /// <summary>
        /// One list of recipe buttons per grid row, kept parallel to lists_recipe_data:
        /// recipe_buttons[i][k] is built from lists_recipe_data[i][k]. AnimationProcedure relies on
        /// this to clear the matching new_achieved flag.
        /// </summary>
        internal List<Control_RecipeIcon>[] recipe_buttons = new List<Control_RecipeIcon>[max_recipe_rows];
        public Window_CompletionCommand options_window;
        /// <summary>
        /// Maps each queued tool or guardian icon to its icon ids: [0] is the icon set when the
        /// control is revealed and [1] is the placeholder.
        /// </summary>
        internal Dictionary<Control, int[]> icon_on_off_ids = new Dictionary<Control, int[]>();
        /// <summary>
        /// Filled while the controls are built, in creation order: guardians first, then recipe
        /// buttons, then tools, so they are revealed in that order. Only AnimationProcedure drains
        /// it, and that runs only outside inventory mode.
        /// </summary>
        private Queue<Control_Selectable> controls_to_animate = new Queue<Control_Selectable>();
        int index_init_blue;
        int index_init_yellow;
        int index_init_green;
        int num_island_completed;
        private string text_recipe_saved = "";
        private int friendly_button_height;
        int num_island_found;
        /// <summary>
        /// Statistic types merged across players for the multiplayer summary. terminate commits
        /// them to every player's totals when a summary closes.
        /// </summary>
        private StatType[] stats_to_show = new[] { StatType.IslandsFound,StatType.IslandsCompleted, StatType.DoomstonesFound, StatType.KalimeraKilled, StatType.PartyToolsFound, StatType.Recipes, StatType.SolomonStoneKilled, StatType.TakittothuKilled };
        private Control_IconValue takittothu;
        private Control_IconValue kalimera;
        private Control_IconValue solomon;
        private Control_Label islands_found;
        private Control_Label islands_complete;
        private Control_Label doomstones_found;
        private Game_Statistics gamestatistic;
        private bool singleplayer;
        private Control_Panel panel_recipes;
        private Control_Label recipes_label;
        /// <summary>
        /// Recipe view data laid out in max_recipe_rows rows. Row i is drawn by
        /// draw_grid_row_of_recipe_icons and mirrored by the buttons in recipe_buttons[i].
        /// </summary>
        private List<RecipeProgressViewData>[] lists_recipe_data;
        private Control_IconValue toolbox;
        private Control_IconValue floor_tools;
        private Control_IconValue spyglass;
        private Control_IconValue compass;
        private Control_IconValue featherfall;
        private Control_IconValue map;
        private Control_Panel panel_tools;
        /// <summary>
        /// owned_recipes and total_recipes feed the recipe label text. items_per_row is the row
        /// capacity used to split recipes over the grid, and all three are recomputed by
        /// MakeRecipeViewdata.
        /// </summary>
        private int owned_recipes;
        private int total_recipes;
        private int items_per_row;
        /// <summary>
        /// Creates an empty instance: no controls are built, procedure stays null and the recipe
        /// lists are never created.
        /// </summary>
        public Window_ProgressCompletion() { }

        public Window_ProgressCompletion( int player_index, bool from_inventory)
        {
            this.player_index = player_index;
            this.from_inventory = from_inventory;
            set_multiplayer_opacity();
            singleplayer = GameLogic.players.Length <= 1;
            // In a multiplayer summary, the statistics of all players are merged for the types in
            // stats_to_show. Opened from the inventory, or with a single player, only this
            // player's own statistics are used.
            if (!from_inventory && !singleplayer)
            {
                gamestatistic = Game.Game_Statistics.Combine(GameLogic.statistics,stats_to_show);  
            }
            else
            {
                gamestatistic = GameLogic.statistics[player_index];
            }
            num_island_found = gamestatistic[StatType.IslandsFound].current_total_steps;
            num_island_completed = gamestatistic[StatType.IslandsCompleted].current_total_steps;
            
            // The close button height follows the touch setting, and the window height grows with
            // it: 346 plus the button height.
            friendly_button_height = InputManager.touch_friendly_ui?big_buttons_height:line_height;
            int height = 346 + friendly_button_height;
            initialize(0, 0, 600,height);
            make_controls_list(ext);
            openness = 0;
            inspect_recipe_mode = false;
            // Only the summary gets an animation; in inventory mode procedure stays null and
            // update skips the animation step. GetEnumerator runs none of the iterator body yet,
            // so the queue filled by make_controls_list is already complete before the first step.
            if (!from_inventory)
            {
                procedure = AnimationProcedure().GetEnumerator();
            }
            
        }

        private IEnumerator<bool> procedure;
        /// <summary>
        /// Coroutine advanced by one MoveNext per update call, with each yield return true being
        /// one frame of waiting. For each queued control it shows a banner (only for controls with
        /// an item), plays an effect and sound at the control, swaps in the obtained icon, waits,
        /// and then removes the banner. After the queue is empty it counts up the found and
        /// completed island numbers.
        /// </summary>
        private IEnumerable<bool> AnimationProcedure()
        {
            // A fixed 30-frame wait before the first reveal; terminate does not shorten it because
            // it is not one of the adjustable pauses.
            for (int i = 0;i<30;i++)
            yield return true;

            while (controls_to_animate.Count > 0)
            {
                Control_Selectable control = controls_to_animate.Dequeue();
                BaseItem item = null;
                if (control is Control_IconValue)
                {
                    var iconvale = control as Control_IconValue;
                    item = iconvale.item;
                }
                else if (control is Control_RecipeIcon)
                {
                    var iconbutton = control as Control_RecipeIcon;
                    item = iconbutton.item;
                }

                // A control without an item is revealed with no banner text.
                if (item != null)
                {
                    show_hero_text(item);
                }

                for (int i = 0;i<show_feedback_pause;i++)
                    yield return true;

                // The effect is centred on the control's selection rectangle, converted to integer
                // pixels.
                play_particle_effect(new Point((int)control.Selection_Rect.Center.X, (int)control.Selection_Rect.Center.Y), 171);
                Sound.play(SystemSound.Favorite);
                // Guardian and tool icons take the obtained icon id stored for them in
                // icon_on_off_ids.
                if (control is Control_IconValue)
                {
                    var IconVal = control as Control_IconValue;
                    IconVal.icon_id = icon_on_off_ids[control][0];
                }
                else if (control is Control_RecipeIcon)
                {
                    // Recipe buttons show their item's own icon and become enabled. Row i is the
                    // list that holds the button and k is its place in that list, so
                    // lists_recipe_data[i][k] is its view data. Clearing its new_achieved flag
                    // makes the grid row stop drawing the placeholder, and grid.Invalidate redraws
                    // the row.
                    var recipei = control as Control_RecipeIcon;
                    recipei.icon_id = recipei.item.icon_index;
                    recipei.enabled = true;
                    int i = recipe_buttons.FindIndex(x => x.Contains(recipei));
                    int k = recipe_buttons[i].FindIndex(recipei);
                    lists_recipe_data[i][k].new_achieved = false;
                    grid.Invalidate();
                }

                control.Invalidate();
                control.visible = true;
                
                for (int i = 0; i < show_effect_pause; i++)
                    yield return true;
                // The banner is removed only after the effect pause, so it stays on screen for the
                // feedback and effect pauses together.
                if(hero_sprite!=null)
                {
                    hero_sprite.dispose();
                    hero_sprite = null;
                }
                    
                
            }

            // Island counters tick up one step every number_pause frames. Example:
            // previous_total_steps 5, today_steps 3, max_possible_value 20. The label built by
            // make_controls_list reads "5+3/20", then becomes "6+2/20", "7+1/20" and finally
            // "8/20", because the "+n" part is dropped once nothing is left to add.
            int number_added = 0;
            Game_Statistic island_stat = gamestatistic[StatType.IslandsFound];

            if (island_stat.today_steps>0)
            {
                // The background sound plays only while a counter is ticking and is stopped as
                // soon as it finishes.
                Sound.play_BGS("Audio/BGS/exp", 100, 0);
                number_added = 0;
                while ( island_stat.today_steps > number_added)
                {
                    for (int i = 0; i < number_pause; i++)
                        yield return true;
                
                    number_added++;
                    string str = (island_stat.previous_total_steps + number_added).ToString();

                    if (island_stat.today_steps - number_added > 0)
                    {
                        str += string.Format("+{0}",
                            island_stat.today_steps - number_added);
                    }

                    str += string.Format("/{0}", island_stat.max_possible_value);

                    // The panel holding the label is invalidated along with the new text, so the
                    // changed number is redrawn.
                    islands_found.text = str;
                    (islands_found.parent as Control_Panel).Invalidate();
            }
                Sound.stop_BGS();

                // The long pause separates the found count from the completed count, and it
                // happens only when some islands were found today.
                for (int i = 0; i < long_number_pause; i++)
                    yield return true;
            }

            // The completed counter repeats the same steps with its own statistic, with no long
            // pause after it.
            island_stat = gamestatistic[StatType.IslandsCompleted];

            if (island_stat.today_steps > 0)
            {
                Sound.play_BGS("Audio/BGS/exp", 100, 0);
                number_added = 0;
                while (island_stat.today_steps > number_added)
                {
                    for (int i = 0; i < number_pause; i++)
                        yield return true;

                    number_added++;
                    string str = (island_stat.previous_total_steps + number_added).ToString();

                    if (island_stat.today_steps - number_added > 0)
                    {
                        str += string.Format("+{0}",
                            island_stat.today_steps - number_added);
                    }

                    str += string.Format("/{0}", island_stat.max_possible_value);

                    islands_complete.text = str;
                    (islands_complete.parent as Control_Panel).Invalidate();

                }


                Sound.stop_BGS();
            }

            // update does not inspect the yielded value. The next MoveNext returns false and
            // update then sets procedure to null.
            yield return false;
            


        }

        /// <summary>
        /// Replaces any current banner with a new sprite. Its bitmap is the window width minus 48
        /// wide and 78 high: 48 pixels for the title at font size 32, 24 for the item at size 24,
        /// and 6 spare. The sprite is centred horizontally on the window and placed 24 pixels below
        /// its top.
        /// </summary>
        private void show_hero_text(BaseItem item_to_showoff)
        {
            if(hero_sprite!=null)
            {
                hero_sprite.dispose();
                hero_sprite = null;
            }

            int w = width - 48;
            int h = 24;

            int total_height = h*2 + 6 + h;

            AdvancedBitmap bitmap = new AdvancedBitmap(w,total_height,0);

            bitmap.clear(new Color(0f,0f,0f,164f));
            bitmap.font.size = 32;
            bitmap.draw_text_ex(0,0,Vocab.command("completion.new_item_hero"),w,h*2,1);
            bitmap.font.size = 24;
            bitmap.draw_text_ex(0,h*2,item_to_showoff.ToStringEx(ListDisplayMode.IconName),w,h,1);

            var sprite = Sprite.Create();
            sprite.bitmap = bitmap;
            // The banner viewport is made once with auto_dispose off, reused by every banner, and
            // disposed only in dispose. Its z is one above the window's viewport so the banner
            // draws over the window.
            hero_viewport = hero_viewport ?? new Viewport("hero"){auto_dispose = false};
            hero_viewport.z = viewport.z + 1;
            sprite.viewport = hero_viewport;
            sprite.x = rectangle.Center.X - sprite.width / 2;
            sprite.y = y + 24;
            sprite.opacity = 255;
            
            hero_sprite = sprite;
            
        }
        Viewport hero_viewport;
        Sprite hero_sprite;

    /// <summary>
    /// The banner sprite and viewport are never added as children of the window, so they are freed
    /// here by hand. The null-conditional clears cover an instance made with the parameterless
    /// constructor, where the lists were never created.
    /// </summary>
    public override void dispose()
    {
        if (hero_sprite != null)
        {
            hero_sprite.dispose();
            hero_sprite = null;
        }
        if (hero_viewport != null)
        {
            hero_viewport.dispose();
            hero_viewport = null;
        }
            templist_for_other_color?.Clear();
            templist_for_red?.Clear();
            templist_for_blue?.Clear();
            templist_for_green?.Clear();
            templist_for_yellow?.Clear();
            templist_for_seasonal?.Clear();
            base.dispose();
        }

    /// <summary>
    /// Puts back the "recipes found owned/total" text saved by create_icon_in_grid, then leaves
    /// inspect mode.
    /// </summary>
    public void restore_text_recipe_and_end_inspect()
    {
        recipes_label.text = text_recipe_saved;
        recipes_label.Invalidate();
        inspect_mode_end();
    }

    /// <summary>
    /// Draw callback of the recipe grid; the grid's items are the boxed row numbers 0 to
    /// max_recipe_rows-1. Icons are spaced by the row width divided by the recipe count plus one.
    /// For example, a 200-pixel row with 9 recipes gives a spacing of 20, so icons start at 0, 20,
    /// ... 160. Each 24-pixel icon is centred vertically in the row.
    /// </summary>
    private void draw_grid_row_of_recipe_icons(object index_bx, Rect rect)
    {
        int index = (int)index_bx;

        Rect grid_rect = grid.item_rect(index);
            var recipe_lists = lists_recipe_data[index];
            int dist = grid_rect.width / (recipe_lists.Count + 1);
        for (int i = 0; i < recipe_lists.Count; i++)
        {
            // While inspecting, the icon at the inspected position of the selected row is not
            // drawn, leaving that place to the visible recipe button.
            if(inspect_recipe_mode && index == grid.index && i == recipe_inspect_index)
            {
                continue;
            }

            RecipeProgressViewData data = recipe_lists[i];

                // Recipes that are unowned, have no item, or are not yet revealed are drawn as the
                // placeholder.
                if (data.item == null || !data.owned || data.new_achieved)
                {
                    draw_icon(icon_recipe_missing, rect.x + i * dist, rect.y + (rect.height - 24) / 2, false);
                }
                else
                {
                    draw_icon(data.item.icon_index, rect.x + i * dist, rect.y + (rect.height - 24) / 2);
                }   
        }
    }
        /// <summary>
        /// Touch double-click on the grid. The grid is forced to be the selection first, so the
        /// accept that follows acts on the grid.
        /// </summary>
        public void accept_with_mouse_or_touch()
        {
            Control.ForceSelect( player_index, grid, true);
            on_accept_pressed();
        }

    /// <summary>
    /// A click on the recipe button that is already selected acts as accept; a click on any other
    /// button does nothing here. The method always returns true, so the caller marks the click
    /// consumed.
    /// </summary>
    internal Boolean recipe_icon_clicked(Control_RecipeIcon c, Point pos)
	{
        var selected = Control.selected_control(player_index);
        if (selected == c)
        {
            on_accept_pressed();
        }
        return true;
	}

    /// <summary>
    /// Vertical moves first leave inspect mode, which hands selection back to the grid, so the base
    /// class then moves between rows or panels.
    /// </summary>
    protected override void cursor_up_when_active(bool wrap,bool shift_down)
    {
        if(inspect_recipe_mode)
        {
            inspect_mode_end();
        }
        base.cursor_up_when_active(wrap,shift_down);
    }
    protected override void cursor_down_when_active(bool wrap,bool shift_down)
    {
        if (inspect_recipe_mode)
        {
            inspect_mode_end();
        }
        base.cursor_down_when_active(wrap,shift_down);
    }

    /// <summary>
    /// In inspect mode, left and right cycle through the current row instead of moving between
    /// controls.
    /// </summary>
    protected override void cursor_right_when_active(bool wrap, bool shift_down)
    {
        if(inspect_recipe_mode)
        {
            inspect_mode_right();
            return;
        }
        base.cursor_right_when_active(wrap, shift_down);
    }
    
        /// <summary>
        /// Finds the row holding the selected button and selects the next one, wrapping around:
        /// with 5 buttons, index 4 goes to 0. If the selection is not a recipe button, nothing
        /// happens.
        /// </summary>
        private void inspect_mode_right()
        {
            Control selected_control = Control.selected_control(player_index);
            for (int i = 0; i < max_recipe_rows; i++)
            {
                int indx = recipe_buttons[i].FindIndex(selected_control);
                if (indx >= 0)
                {
                    int new_indx = (indx + 1) % recipe_buttons[i].Count;
                    Control.ForceSelect( player_index, recipe_buttons[i][new_indx], true);
                    return;
                }
            }

        }

        private void inspect_mode_left()
        {
            Control selected_control = Control.selected_control(player_index);
            for (int i = 0; i < max_recipe_rows; i++)
            {
                int indx = recipe_buttons[i].FindIndex(selected_control);
                if (indx >= 0)
                {
                    // Adding Count before the modulo keeps the result non-negative, because C#
                    // keeps the sign of the left operand: with 5 buttons, index 0 gives (0+5-1)%5
                    // = 4.
                    int new_indx = (indx + recipe_buttons[i].Count - 1) % recipe_buttons[i].Count;
                        Control.ForceSelect( player_index, recipe_buttons[i][new_indx], true);
                    return;
                }
            }

        }

        protected override void cursor_left_when_active(bool wrap,bool shift_down)
        {
            if (inspect_recipe_mode)
            {
                inspect_mode_left();
                return;
            }
            base.cursor_left_when_active(wrap,shift_down);

        }
    /// <summary>
    /// Cancel leaves inspect mode first. Otherwise the base class may handle it; if it does not,
    /// terminate is called, which only speeds up the animation while one is running and keeps the
    /// window open.
    /// </summary>
    protected override bool on_cancel_pressed_when_active()
    {
        if(inspect_recipe_mode)
        {
            restore_text_recipe_and_end_inspect();
            panel_recipes.Invalidate();
            return true;
        }
        if(base.on_cancel_pressed_when_active())
            return true;
        return terminate();    
    }

    /// <summary>
    /// Runs whenever a recipe button's selection changes, but acts only in inspect mode and only
    /// for the button becoming selected. It records the inspected position, redraws the panel so
    /// the row skips that icon, and finds the view data by item id across all rows.
    /// </summary>
    private void on_recipe_selected(object sender,EventArgs e)
    {
        if (!inspect_recipe_mode)
            return;
        Control_RecipeIcon c = sender as Control_RecipeIcon;
        if (!c.selected)
            return;
        recipe_inspect_index = recipe_buttons[grid.index].FindIndex(c);
        panel_recipes.Invalidate();
        c.Invalidate();
        BaseItem recipe = c.item;
        var data = lists_recipe_data.SelectMany(x => x).FirstOrDefault(x => x.item.id == recipe.id);

        // An unowned recipe shows its icon, its 1-based place in its colour list and "???". In
        // debug mode, holding CTRL shows the name as if the recipe were owned.
        if (!data.owned && (!ApplicationSettings.DebugMode || !InputManager.press(player_index, Command.CTRL)))
        {
            recipes_label.text = string.Format("\\I[{0}] {1} ???", data.item.icon_index, data.index);
        }
        else
        {
            
            int icon_index = recipe.icon_index;
            // For an owned recipe, the icon of the first item it crafts is preferred. With a
            // default recolor, the recolor values go into an \IC tag. An Item with an id above
            // 1000 passes its negated id to the icon tag. Otherwise the item's plain icon is used,
            // and without a craftable item the recipe's own icon is shown.
            BaseItem item = DataCache.get_first_craftable_item_from_recipe_id(recipe.id);
            if (item != null)
            {
                icon_index = item.icon_index;
                int[] def_recolor = item.get_default_recolor();
                if (def_recolor != null && def_recolor.Length > 0)
                {
                    recipes_label.text = string.Format("\\IC[{0},{1}] {2}", icon_index,string.Join(",",def_recolor), recipe.name);
                }
                else if (item is Item && item.id > 1000)
                {
                    recipes_label.text = string.Format("\\I[{0}] {1}",-item.id, recipe.name);
                }
                else
                {
                    recipes_label.text = string.Format("\\I[{0}] {1}", item.icon_index, recipe.name);
                }

                }
            else
            {
                recipes_label.text = string.Format("\\I[{0}] {1}", icon_index, recipe.name);
            }
        }

        // Scrolling lets a long name fit in the label; inspect_mode_end turns it off again.
        recipes_label.scroll_text = true;
    }

    /// <summary>
    /// True while the buttons of one grid row are selectable. Set by inspect_mode_start and cleared
    /// by inspect_mode_end.
    /// </summary>
    public bool inspect_recipe_mode { get; set; }

        /// <summary>
        /// The cursor sound plays only when the row actually changes or an index is missing, so
        /// selecting the same row again is silent.
        /// </summary>
        private void Grid_on_select_ext(object new_index, object old_index)
        {
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
            {
                Sound.play_cursor( player_index);
            }
        }

        /// <summary>
        /// Lays out the window in two columns. The left column is two fifths wide and holds the
        /// guardian and recipe panels. The right column is three fifths wide minus 24 and holds the
        /// island, tool and held-item panels; the close button sits below. With a width of 600, the
        /// left column is 240 and the right 336. MakeRecipeViewdata must run before the grid is
        /// created, and the grid must be placed before create_icon_in_grid reads its row
        /// rectangles.
        /// </summary>
        protected override void make_controls_list(object ext)
        {
            int right_panels_width = ((width/5)*3)-24;
            int left_panels_width = ((width/5)*2);

            var total_recap = measure_text_ex(Vocab.get("total_recap"));
            // The title width is capped at width_with_spacing and centred: rx is the window x plus
            // half of the space left over.
            int max_x = Math.Min(width_with_spacing,total_recap.max_x);
            int rx = this.x + (width - max_x)/2;


            Control_Label recap_label = new Control_Label(Vocab.get("total_recap")){y =6,
                height = line_height+lx , width = max_x,x = rx, font_size = 24};
            add_control(recap_label, int.MinValue);


            int panel_margin = 6;

            Control_Panel panel_island = new Control_Panel(null, new Rect(panel_margin, recap_label.height + 6, left_panels_width - panel_margin, 72 + panel_margin));
            Color color_to_apply = get_ui_color(2);
            panel_island.SetBackground("gui_completion_panel",64, new Rect(0, 0, 96, 96),(color_to_apply));
            add_control(panel_island, Int32.MinValue);

            
            var guardians = measure_text_ex(Vocab.get("guardians"));
            int gl = 24;
            int panel_label_width = panel_island.width - gl * 2;
            // The guardian panel title stays "???" until progress entry 2 has step 3 either
            // started or completed.
            var quest =  GameLogic.quests.get_progress(2);
            bool quest_status = quest!=null && (quest.completed_steps.Contains(3) || quest.started_steps.Contains(3));
            string label_text = "???";
            if(quest_status)
            {
                label_text = Vocab.get("guardians");
            }

            Control_Label paneltitle = new Control_Label(label_text){y = panel_margin * 2,
                height = line_height+lx , width = panel_label_width,x =gl, font_size = 24,padding = 1};
            panel_island.add_child(paneltitle);


            //area dei 3 mostri

            int el = 24;
            // Spreads three 24-pixel icons over the title width with four equal gaps. With a
            // 234-pixel panel, the title is 186 wide and the gap is (186-72)/4 = 28, so the icons
            // land at x 52, 104 and 156.
            int ballon_space = (paneltitle.width - (el*3))/4;
            takittothu = create_iconValue_from_stat_animated(gamestatistic[StatType.TakittothuKilled], takittou_defeated_icon_id, takittou_icon_id,paneltitle.x + ballon_space, paneltitle.y + 24);
            panel_island.add_child(takittothu);
            kalimera = create_iconValue_from_stat_animated(gamestatistic[StatType.KalimeraKilled], kalimera_defeated_icon_id, kalimera_icon_id,paneltitle.x + ballon_space*2+takittothu.width, paneltitle.y + 24);
            panel_island.add_child(kalimera);
            solomon = create_iconValue_from_stat_animated(gamestatistic[StatType.SolomonStoneKilled],solomon_defeated_icon_id, solomon_icon_id, paneltitle.x + ballon_space*3+takittothu.width*2, paneltitle.y + 24);
            panel_island.add_child(solomon);

            //ricette

            panel_recipes = new Control_Panel(null, new Rect(panel_margin, panel_island.y + panel_island.height + 6, left_panels_width - panel_margin, 204));
            panel_recipes.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), (color_to_apply));
            add_control(panel_recipes, Int32.MinValue);
                


            recipes_label = new Control_Label("-/-", 1)
            {
                y = 12,
                height = line_height + lx,
                width = panel_recipes.width_with_spacing - 28,
                x = lx + 12, font_size = 20,allow_formatting = true
            };
            panel_recipes.add_child(recipes_label);

            // The row lists are allocated before MakeRecipeViewdata fills them. The grid's items
            // are the row numbers, which are passed back to draw_grid_row_of_recipe_icons.
            lists_recipe_data = new List<RecipeProgressViewData>[max_recipe_rows];
            MakeRecipeViewdata();
            grid = new Control_SpriteGrid(PELRILOR.Base.Extensions.Times(max_recipe_rows).Select(x => ((object)(x))).ToArray(), draw_grid_row_of_recipe_icons);
			grid.use_cursor = true;
			grid.invalidate_on_select = false;
			
			if (InputManager.touch_interaction_ui)
				grid.double_click += accept_with_mouse_or_touch;
				
			grid.y = recipes_label.y + recipes_label.height;
            grid.item_height = 36;
           
            int floating_space = 0;
            
            // With more than 240 recipes each row holds at least 61 icons, so the grid is widened
            // by 8 pixels and moved 8 to the left.
            if (total_recipes > 240)
                floating_space = 8;


			grid.item_width = left_panels_width - 46+floating_space;
			grid.width = grid.item_width;
            grid.height = grid.item_height * max_recipe_rows;
            grid.x = 18 - floating_space;
			grid.overlapping = true;
			grid.on_select_ext += Grid_on_select_ext;
            panel_recipes.add_child(grid);
			
			// Row 0 is selected before the recipe buttons are built.
			grid.select_filtered_index(0);

            create_icon_in_grid();

            Control_Panel panel_stats = new Control_Panel(null, new Rect(left_panels_width+panel_margin, recap_label.height + 6, right_panels_width - panel_margin, 72 + panel_margin));

            panel_stats.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), (color_to_apply));
            add_control(panel_stats, Int32.MinValue);

            Game_Statistic stat = gamestatistic[StatType.IslandsFound];
            // Opened from the inventory, the current total is shown. In the summary, the earlier
            // total plus "+today" is shown, for example "5+3/20", and AnimationProcedure then
            // counts it up.
            int current_islands = from_inventory? stat.current_total_steps : stat.previous_total_steps;
            string islands_text = current_islands.ToString();
            if (!from_inventory && stat.today_steps > 0)
            {
                islands_text += string.Format("+{0}", stat.today_steps);
            }
            islands_text += string.Format("/{0}", stat.max_possible_value);
            string vocab = Vocab.get("islands_found");
            var tp_islands1 = measure_text_ex(islands_text);
            var tp_islands = measure_text_ex(vocab);
            int p_margin = 24;
            // The title width leaves room at the right for the number label, which is its measured
            // text width plus 8.
            int panel_label_w = panel_stats.width_with_spacing - (tp_islands1.max_x + 8) - panel_margin - p_margin;
            Control_Label paneltitle_islands = new Control_Label(vocab){
                y = 12,                                                          
                height = line_height + lx,                                      
                width = panel_label_w,x = p_margin, font_size = 24,padding =0 };
            paneltitle_islands.overlapping = true;
            panel_stats.add_child(paneltitle_islands);


            int panel_label_islands_width = tp_islands1.max_x+8;
            // The number label is right-aligned: its x is the column width minus its own width
            // minus 36.
            int panel_label_islands_x = right_panels_width - panel_label_islands_width - 24 - 12;
            islands_found = new Control_Label(islands_text){
                y = 12,
                height = line_height + lx,
            width = panel_label_islands_width, x = panel_label_islands_x, font_size = 24,padding = 2};
            islands_found.overlapping = true;
            panel_stats.add_child(islands_found);

            string vocab_island_completed = Vocab.get("islands_completed");
            stat = gamestatistic[StatType.IslandsCompleted];
            current_islands =  from_inventory? stat.current_total_steps : stat.previous_total_steps;
            string islands_completed_text = current_islands.ToString();
            if (!from_inventory && stat.today_steps > 0)
            {
                islands_completed_text += string.Format("+{0}", stat.today_steps);
            }
            islands_completed_text += string.Format("/{0}", stat.max_possible_value);

            var islands_completed1 = measure_text_ex(islands_completed_text);
            var islands_completed= measure_text_ex(vocab_island_completed);
            int p_margin2 = 24;

            Control_Label paneltitle_islands_completed = new Control_Label(vocab_island_completed)
            {
                y = paneltitle_islands.y+paneltitle_islands.height,
                height = line_height + lx,
                width = panel_label_w,
                x = p_margin2,
                font_size = 24,
                padding = 0
            };
            paneltitle_islands_completed.overlapping = true;
            panel_stats.add_child(paneltitle_islands_completed);


            int panel_label_islands_completed_width = islands_completed1.max_x + 8;
            int panel_label_islands_completed_x = right_panels_width - panel_label_islands_completed_width - 24 - 12;
            islands_complete = new Control_Label(islands_completed_text)
            {
                y = paneltitle_islands.y + paneltitle_islands.height,
                height = line_height + lx,
                width = panel_label_islands_completed_width,
                x = panel_label_islands_completed_x,
                font_size = 24,
                padding = 2
            };
            islands_complete.overlapping = true;
            panel_stats.add_child(islands_complete);

            bool equipment = false;

            // The fourth adventure-kit slot is shown only when item 543 lacks tag 110, or in debug
            // mode; num_tool counts the slots in that kit.
            if (!DataBase.items[543].has_tag(110) || ApplicationSettings.DebugMode)
            {
                equipment = true;
            }

            int num_tool = 3;
            if (equipment)
            {
                num_tool = 4;
            }

            const int icon_size = 24;
            int icon_y = 42;

            //gadget
            panel_tools = new Control_Panel(null, new Rect(left_panels_width + panel_margin, panel_stats.y + panel_stats.height + 6, right_panels_width - panel_margin, 120));
            panel_tools.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), (color_to_apply));
            add_control(panel_tools, Int32.MinValue);


            var vocab_size = measure_text_ex(Vocab.get("party_tools"));
            int pm_x = Math.Min(right_panels_width - 36, vocab_size.max_x);
            int pm_x_l = (right_panels_width - pm_x) / 2;
            Control_Label pm_q1_label = new Control_Label(Vocab.get("party_tools"))
            {
                y = 12,
                height = line_height + lx,
                width = pm_x,
                x = pm_x_l,
                font_size = 24
            };
            panel_tools.add_child(pm_q1_label);

            var vocab_size1 = measure_text_ex(Vocab.get("adventure_kit"));
            int pm_x1 = Math.Min(right_panels_width/2 - 36, vocab_size1.max_x);
            int pm_x_l1 = (right_panels_width/2 - pm_x1) / 2;
            Control_Label pm_q3_label = new Control_Label(Vocab.get("adventure_kit"))
            {
                y = 70,
                height = line_height + lx,
                width = pm_x1,
                x = pm_x_l1,
                font_size = 20
            };
            panel_tools.add_child(pm_q3_label);

            

            // Splits the label width left after num_tool 24-pixel icons into num_tool + 1 gaps.
            // Icon n sits at the label x plus n gaps and n-1 icon widths. For example, a 120-pixel
            // label with 4 tools gives gaps of (120-96)/5 = 4.
            int icon_dx = (pm_q3_label.width - icon_size*num_tool)/(num_tool + 1);

                map = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 179, icon_map_missing, pm_q3_label.x + icon_dx, 
				icon_y);
                panel_tools.add_child(map);
                spyglass = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 265, icon_spyglass_missing, pm_q3_label.x + icon_dx * 2 + icon_size, 
				icon_y);
                panel_tools.add_child(spyglass);
                compass = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 264, icon_compass_missing, pm_q3_label.x + icon_dx * 3 + icon_size*2, 
				icon_y);
                panel_tools.add_child(compass);


                if(equipment)
                {
                    featherfall = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 543, icon_featherfall_missing, pm_q3_label.x + icon_dx * 4 + icon_size*3,
                icon_y);
                    panel_tools.add_child(featherfall);
                }

                var vocab_size2 = measure_text_ex(Vocab.get("builder_kit"));
                int pm_x2 = Math.Min(right_panels_width / 2 - 36, vocab_size2.max_x);
                int pm_x_l2 = (right_panels_width / 2 - pm_x2) / 2 + right_panels_width / 2 - 12;
                Control_Label pm_q2_label = new Control_Label(Vocab.get("builder_kit"))
                {
                    y = pm_q3_label.y,
                    height = line_height + lx,
                    width = pm_x2,
                    x = pm_x_l2,
                    font_size = 20
                };
                panel_tools.add_child(pm_q2_label);

                // The builder kit holds two icons, so its label width minus two icon widths is
                // split into three gaps.
                int floor_dx = (pm_q2_label.width - map.width * 2) / 3;


            toolbox = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 161, icon_toolbox_missing, pm_q2_label.x + floor_dx, 
			icon_y);
            panel_tools.add_child(toolbox);
                floor_tools = create_iconValue_from_set_animated(gamestatistic.previous_tools, gamestatistic.new_tools, 162,icon_floor_tools_missing, pm_q2_label.x + floor_dx * 2 + toolbox.width,
			icon_y);
            panel_tools.add_child(floor_tools);




            Control_Panel panel_doomstones = new Control_Panel(null, new Rect(left_panels_width + panel_margin, panel_tools.y + panel_tools.height + 6, right_panels_width - panel_margin, 72 + panel_margin));
            panel_doomstones.SetBackground("gui_completion_panel", 64, new Rect(0, 0, 96, 96), (color_to_apply));
            add_control(panel_doomstones, Int32.MinValue);


            // Counts this player's copies of the item all_items[252]. In the summary, every other
            // player's copies are added as well.
            int num_doomstone = GameLogic.players[player_index].party.item_number_from_id(DataBase.all_items[252].id);

            if (!from_inventory)
            {
                for (int i = 0; i < GameLogic.players.Length; i++)
                {
                    if (i != player_index)
                    {
                        num_doomstone += GameLogic.players[i].party.item_number_from_id(DataBase.all_items[252].id);
                    }
                }

                
                
            }


            quest = GameLogic.quests.get_progress(2);
            // The count label stays "???" until progress entry 2 has step 1 either started or
            // completed.
            bool quest_status1 = quest != null && (quest.completed_steps.Contains(1) || quest.started_steps.Contains(1));
           

            string label_text1 = "???";
            if (quest_status1)
            {
                label_text1 = Vocab.get("doomstones_owned");
            }

            string vocab_doomstones = string.Format("{0} {1}", label_text1, num_doomstone);
            var tp_doomstones = measure_text_ex(vocab_doomstones);
            // The width is measured on the text without the icon tag, and 32 is added for the
            // icon. It is capped at the column width minus 48 and then centred.
            int dms_x = Math.Min(right_panels_width - 48, tp_doomstones.max_x + 32);
            int dms_x_l = (right_panels_width - dms_x) / 2;

            vocab_doomstones = string.Format("{0} {1} \\I[{2}]", label_text1, num_doomstone, DataBase.system.terms.vocab[283].icon_index);
            doomstones_found = new Control_Label(vocab_doomstones, 0)
            {
                y = panel_doomstones.height/3, height = line_height + lx,
                width = dms_x, x = dms_x_l, font_size = 24, allow_formatting = true
            };
            panel_doomstones.add_child(doomstones_found);

            var tps = measure_text_ex(Vocab.command("Continue"));
            int logow = Math.Min(width - 12, tps.max_x + 200);
                
                int logox = this.x + (width - logow) / 2;
            // The close button is centred vertically in the space between the bottom of the recipe
            // panel and the bottom of the content area, and horizontally over the window.
            int logoy = panel_island.y + panel_island.height + panel_margin + panel_recipes.height;
            int half_y = (contents_height-logoy-friendly_button_height) / 2;
            close_button = new Control_Button(Vocab.command("Continue"), terminate)
            {
                width = logow,height = friendly_button_height,
                x = logox, y = logoy+half_y
            };
            Control_Button cb = close_button;
            add_control(cb, Int32.MinValue);

        }
        /// <summary>
        /// Builds a tool icon. obtained and obtained_now test the previous and newly gained tool
        /// sets. Ownership is checked on this party from the inventory, or on every party in the
        /// summary. The icon is selectable only from the inventory and shows the placeholder unless
        /// the tool was held before or can be dropped. A droppable icon opens the drop menu when
        /// clicked. In the summary, a tool that was newly gained and is held is queued for reveal.
        /// </summary>
        private Control_IconValue create_iconValue_from_set_animated(HashSet<int> previous_set, HashSet<int> new_set, int tool_id, int not_achieved_icon_id, 
            int posx, int posy )
        {
            bool obtained = previous_set.Contains(tool_id);
            bool obtained_now = new_set.Contains(tool_id);

            Control_IconValue iconV = null;
            bool owned = false;
            if(from_inventory)
            {
                owned = party.has_gadget_item(tool_id);
            }
            else
            {
                owned = GameLogic.parties.Any(p => p.has_gadget_item(tool_id));
            }

            iconV = new Control_IconValue(DataBase.items[tool_id], "", true, true,0,1){
                height = line_height + 8, width = 32,selectable = from_inventory,active = from_inventory,
                y = posy-2,  x = posx
            };
            bool droppable = from_inventory && owned;
            if (!obtained && !droppable)
            {
                        iconV.icon_id = not_achieved_icon_id;
            }
            if(droppable)
            {
                iconV.clicked_handler += this.drop;
            }
            if (owned && obtained_now && !from_inventory)
            {
                controls_to_animate.Enqueue(iconV);
                icon_on_off_ids[iconV] = new[]{DataBase.items[tool_id].icon_index, not_achieved_icon_id};
            }
            return iconV;
            
        }

        /// <summary>
        /// Builds a guardian icon that shows the achieved id if its statistic counted steps before
        /// this session. If the statistic counted steps today, the icon is queued, so
        /// AnimationProcedure plays the effect and sets the achieved id even when the icon already
        /// shows it.
        /// </summary>
        private Control_IconValue create_iconValue_from_stat_animated(Game_Statistic game_Statistic, int achieved_icon_id, int not_achieved_icon_id,
        int pos_x, int pos_y)
        {
            var obtained_previously =   game_Statistic.previous_total_steps>0;
            var obtained_now =  game_Statistic.today_steps>0;
            
            Control_IconValue iconV = new Control_IconValue(
                (obtained_previously)?achieved_icon_id:not_achieved_icon_id, "", true, false,0,1)
            {
                height = line_height + lx, width = 24, x = pos_x, y = pos_y
            };
            if (obtained_now)
            {
                controls_to_animate.Enqueue(iconV);
                icon_on_off_ids[iconV] = new[] { achieved_icon_id, not_achieved_icon_id };

            }

            return iconV;
        }

        /// <summary>
        /// Click handler for droppable tool icons: in inventory mode it opens the drop menu for the
        /// selected icon's item, and it marks the click consumed in every case.
        /// </summary>
        private void drop(object sender, EventClickArgs arg)
        {
            if (Control.selected_control(player_index) is Control_IconValue 
            && (Control.selected_control(player_index) as Control_IconValue).item != null
            && from_inventory)
            {
                create_option_window((Control.selected_control(player_index) as Control_IconValue).item);
            }
            arg.Consumed = true;
        }

        /// <summary>
        /// Sets and saves the recipe summary label, distributes the view data into rows, then
        /// rebuilds the recipe buttons. Red recipes fill rows first, items_per_row each. Blue,
        /// yellow, green and seasonal follow, starting in the first row with room and moving down
        /// when a row is full, with the last row taking any leftovers. Example: 26 recipes give 7
        /// per row. Ten red fill row 0 and 3 places of row 1, then 16 others fill row 1 up to 7,
        /// row 2 with 7 and row 3 with 5.
        /// </summary>
        private void create_icon_in_grid()
        {

            recipes_label.text = string.Format("\\I[{0}] {1} {2}/{3}", DataBase.system.terms.vocab[282].icon_index, Vocab.get("recipe_found"), owned_recipes, total_recipes);
            text_recipe_saved = recipes_label.text;
            int j = 0;
            for (int i = 0; i < templist_for_red.Count; i += items_per_row)
            {
                lists_recipe_data[j].AddRange(templist_for_red.Skip(i).Take(items_per_row));
                j += 1;
            }
            templist_for_other_color = templist_for_blue.Concat(templist_for_yellow).Concat(templist_for_green).Concat(templist_for_seasonal).ToList();
           
            index_init_blue = 0;
            for(int i = 0;i<lists_recipe_data.Length;i++)
            {
                if (lists_recipe_data[i].Count < 1)
                    break;
                index_init_blue += lists_recipe_data[i].Count;
            }

            index_init_yellow = index_init_blue + templist_for_blue.Count;
            index_init_green = index_init_yellow + templist_for_yellow.Count;

            if( templist_for_other_color.Count > 0)
            {
                var next_free_index = -1;
                for(int i = 0;i<lists_recipe_data.Length;i++)
                {
                    if (items_per_row - lists_recipe_data[i].Count > 0)
                    {
                        next_free_index = i;
                        break;
                    }
                }

                foreach (var t in templist_for_other_color)
                {
                    if (lists_recipe_data[next_free_index].Count >= items_per_row && next_free_index != max_recipe_rows-1)
                    next_free_index += 1;
                    lists_recipe_data[next_free_index].Add(t);
                }
            }

            
            //icon
            
                for (int i = 0; i < max_recipe_rows; i++)
                {
                    Rect grid_panel = grid.item_rect(i);
                    // On a rebuild after drop_blueprint, the old buttons are disposed and the
                    // lists cleared; on the first call, each list is created.
                    if (recipe_buttons[i] != null)
                    {
                        foreach (Control_RecipeIcon button in recipe_buttons[i])
                        {
                            button.dispose();
                        }

                        recipe_buttons[i].Clear();
                    }
                    else
                    {
                        recipe_buttons[i] = new List<Control_RecipeIcon>();
                    }

                    // Buttons use the same spacing as draw_grid_row_of_recipe_icons, the row width
                    // divided by the count plus one.
                    int dist = (int)(grid_panel.width / (float)(lists_recipe_data[i].Count + 1));
                    for (int k = 0; k < lists_recipe_data[i].Count; k++)
                    {
                        Control_RecipeIcon button = null;
                        RecipeProgressViewData data = lists_recipe_data[i][k];

                        button = new Control_RecipeIcon(data.item, data.owned);
                        button.deselectable = true;

                        if (!data.owned)
                        {
                            button.icon_id = icon_recipe_missing;
                        }

                        

                        // A recipe newly gained in the summary gets the placeholder and
                        // new_achieved, so both the button and the drawn row hide it until
                        // AnimationProcedure reveals it.
                        if (gamestatistic.new_recipes.Contains(data.item.id) && !from_inventory)
                        {
                            button.icon_id = icon_recipe_missing;
                            data.new_achieved = true;
                            controls_to_animate.Enqueue(button);
                            
                        }

                        button.selected_changed += on_recipe_selected;
                        // button is declared inside the loop body, so each handler captures its
                        // own button rather than the last one.
                        button.clicked_handler += delegate (object p, EventClickArgs arg)
                        {
                            arg.Consumed = recipe_icon_clicked(button, arg.click_pos);
                        };
                        // Buttons start inactive and unselectable; inspect_mode_start enables only
                        // the buttons of the selected row.
                        button.active = false;
                        button.selectable = false;
                        button.overlapping = true;

                        button.set_size(new Rect(grid_panel.x + k * dist - panel_recipes.x, grid_panel.y - panel_recipes.y-2, 24, 24));
                        recipe_buttons[i].Add(button);
                        panel_recipes.add_child(button);
                    }
                }
            }

        

        private List<RecipeProgressViewData> templist_for_other_color;
        private List<RecipeProgressViewData> templist_for_red;
        private List<RecipeProgressViewData> templist_for_blue;
        private List<RecipeProgressViewData> templist_for_green;
        private List<RecipeProgressViewData> templist_for_yellow;
        private List<RecipeProgressViewData> templist_for_seasonal;

        /// <summary>
        /// Rebuilds the row lists and colour buckets from gamestatistic.all_recipes_viewdata_temp
        /// and recounts owned and total. Recipes with no colour or an unlisted colour are skipped
        /// and not counted. In the summary, owned is recomputed as held by any party. owned and
        /// index are written onto the view data objects themselves, which must be reference types
        /// for these assignments through the foreach variable to compile.
        /// </summary>
        private void MakeRecipeViewdata()
        {
            for (int i = 0; i < max_recipe_rows; i++)
            {
                lists_recipe_data[i] = new List<RecipeProgressViewData>();
            }
            templist_for_other_color = new List<RecipeProgressViewData>();
            templist_for_red = new List<RecipeProgressViewData>();
            templist_for_blue = new List<RecipeProgressViewData>();
            templist_for_green = new List<RecipeProgressViewData>();
            templist_for_yellow = new List<RecipeProgressViewData>();
            templist_for_seasonal = new List<RecipeProgressViewData>();



            owned_recipes = 0;
            total_recipes = 0;
            foreach (RecipeProgressViewData viewData in gamestatistic.all_recipes_viewdata_temp)
            {

                List<RecipeProgressViewData> storage = null;
                switch (viewData.color)
                {
                    case RecipeColor.Blue:
                        storage = templist_for_blue;
                        break;
                    case RecipeColor.Red:
                        storage = templist_for_red;
                        break;
                    case RecipeColor.Yellow:
                        storage = templist_for_yellow;
                        break;
                    case RecipeColor.Green:
                        storage = templist_for_green;
                        break;
                    case RecipeColor.None:
                        continue;
                    default:
                        continue;
                }
                if(!from_inventory)
                {
                    viewData.owned = GameLogic.parties.Any(x => x != null && x.owned_recipes.Contains(viewData.item.id));    
                }
                
                // Seasonal recipes appear only when owned, and then they count towards both
                // totals, so an unowned seasonal recipe never lowers the ratio. They go into their
                // own bucket whatever their colour.
                if (viewData.seasonal)
                {
                    if (!viewData.owned)
                        continue;
                    total_recipes++;
                    owned_recipes++;
                    storage = templist_for_seasonal;
                }
                else
                {
                    total_recipes++;
                    if (viewData.owned)
                    {
                        owned_recipes++;
                    }
                }

                // index is the 1-based place in the bucket (the third blue recipe gets 3) and is
                // shown in the "???" label for unowned recipes.
                viewData.index = storage.Count + 1;
                storage.Add(viewData);
            }

            int total_icon = templist_for_other_color.Count + templist_for_blue.Count + templist_for_yellow.Count 
                + templist_for_green.Count + templist_for_red.Count + templist_for_seasonal.Count;


            // Rows hold the icon total divided by the row count, rounded up: 26 icons give 7 per
            // row.
            items_per_row = (int)Math.Ceiling((total_icon / (float)max_recipe_rows));
        }

        /// <summary>
        /// The close button terminates, and accept on the active, selected grid enters inspect
        /// mode. Otherwise, outside inventory mode, false is returned and nothing else happens.
        /// From the inventory, an owned inspected recipe or a tool the party holds opens the drop
        /// menu; semaforo stays true when there is nothing to drop.
        /// </summary>
        protected override bool on_accept_pressed_when_active()
        {
            if (close_button.selected)
            {
                terminate();
                return true;
            }

            if(grid.active && grid.selected )
                    inspect_mode_start();
            else
            {
                if(!from_inventory)
                return false;
                bool semaforo = true;
                BaseItem item_selected = null;
                if (inspect_recipe_mode)
                {
                    Control_RecipeIcon icon = Control.selected_control(player_index) as Control_RecipeIcon;
                    if (icon != null)
                    {
                        if (icon.item != null && icon.item.id > 0)
                        {
                            BaseItem recipe = icon.item;
                            var data = lists_recipe_data.SelectMany(x => x).FirstOrDefault(x => x.item.id == recipe.id);
                           
                            if (data.owned)
                            {
                                semaforo = false;
                                
                                item_selected = icon.item;
                                // The view data is kept so drop_blueprint can mark it unowned.
                                viewdata_selected = data;
                                
                            }
                        }
                    }
                    
                }
                else
                {
                    Control_IconValue icon = Control.selected_control(player_index) as Control_IconValue;
                    if (icon != null)
                    {
                        if (icon.item != null && icon.item.id > 0)
                        {
                            // A tool is offered only if the party still holds it, checked at the
                            // moment of the press.
                            bool obtained = party.has_gadget_item(icon.item.id);
                            if (obtained)
                            {
                                semaforo = false;
                                item_selected = icon.item;
                            }
                        }
                    }
                    
                }

                if(!semaforo)
                {
                    create_option_window(item_selected);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Reuses an open menu if one exists; otherwise it creates one with a single Drop command
        /// for the item. The menu is centred over this window, one z above it on the same viewport.
        /// </summary>
        private void create_option_window(BaseItem item_selected)
        {
            options_window = options_window ?? new Window_CompletionCommand(player_index, new List<string>()
            {
                Vocab.command("Drop")
            }, item_selected);

            
            options_window.openness = byte.MaxValue;
            options_window.viewport = viewport;
            options_window.z = z+1;
            options_window.x = x + width / 2 - options_window.width / 2;
            options_window.y = y + height / 2 - options_window.height / 2;
            options_window.set_handler(":ok", this.on_option_ok);
            options_window.set_handler(":cancel", this.on_option_cancel);
            options_window.activate();
            show_popups(options_window);
        }

        /// <summary>
        /// Dismisses the menu and forgets it, so the next create_option_window builds a new one for
        /// the new item.
        /// </summary>
        public void on_option_cancel()
        {
            dismiss_popups_rpg(options_window);
            options_window = null;
        }

        /// <summary>
        /// The drop runs before on_option_cancel because the drop reads
        /// options_window.selected_item and cancel sets options_window to null. A recipe drop also
        /// leaves inspect mode, because the rows and buttons have been rebuilt.
        /// </summary>
        private void on_option_ok()
        {
            if(inspect_recipe_mode)
            {
                drop_blueprint();
                on_option_cancel();
                inspect_mode_end();
                return;
            }
            drop_tool();
            on_option_cancel();
        }



        /// <summary>
        /// Nothing advances while the window is hidden or inactive, including the animation. While
        /// the animation runs, update only steps it, one yield per call, and skips the checks
        /// below.
        /// </summary>
        public override void update()
        {
            base.update();
            if (!visible || !active)
                return;
            
            if (procedure != null)
            {
                if (!procedure.MoveNext())
                {
                    procedure = null;
                }
                return;
            }
            // After the animation, if the selection has moved off the recipe buttons onto a label,
            // the grid, a panel, or the map, compass, toolbox, spyglass or floor tools icon (for
            // example by pointer), inspect mode is left.
            var control_to_check = Control.selected_control(player_index);
            if (control_to_check == null || !(control_to_check is Control_RecipeIcon))
            {
                if (control_to_check is Control_Label || control_to_check is Control_SpriteGrid
                    || control_to_check is Control_Panel ||
                    control_to_check == map || control_to_check == compass ||
                    control_to_check == toolbox || control_to_check == spyglass ||
                    control_to_check == floor_tools 
                    )
                {
                    if (inspect_recipe_mode)
                    {
                        inspect_mode_end();
                    }
                }   
            }   
        }

        /// <summary>
        /// Removes the tool chosen in the menu from the party, drops it as loot, and turns its slot
        /// into the placeholder with no item, unselectable and inactive. A null choice does
        /// nothing, and an id that matches none of the six tool cases throws.
        /// </summary>
        public void drop_tool()
        {
            var item_lost = options_window.selected_item;
            if (item_lost == null)
                return;
            party.remove_gadget(item_lost.id);
            create_map_loot(new Game_BaseItem(item_lost), 1);

            
            Control_IconValue icon = null;
            int replace_icon = 1;
            switch (item_lost.id)
            {
                case 179:
                    icon = map;
                    replace_icon = icon_map_missing;
                    break;
                case 265:
                    icon = spyglass;
                    replace_icon = icon_spyglass_missing;
                    break;
                case 264:
                    icon = compass;
                    replace_icon = icon_compass_missing;
                    break;
                case 161:
                    icon = toolbox;
                    replace_icon = icon_toolbox_missing;
                    break;
                case 162:
                    icon = floor_tools;
                    replace_icon = icon_floor_tools_missing;
                    break;
                case 543:
                    icon = featherfall;
                    replace_icon = icon_featherfall_missing;
                    break;
                default:
                    throw new Exception("miss gadget");
            }
            icon.item = null;
            icon.icon_id = replace_icon;
            icon.selectable = false;
            icon.active = false;

            icon.Invalidate();
        }

        /// <summary>
        /// Removes the recipe from this player's party, marks its view data unowned, drops it as
        /// loot, and rebuilds counts, rows, buttons and the label so they reflect the loss.
        /// </summary>
        public void drop_blueprint()
        {
            var item_lost = options_window.selected_item;
            GameLogic.players[player_index].party.owned_recipes.Remove(item_lost.id);
            viewdata_selected.owned = false;

            create_map_loot(new Game_BaseItem(item_lost), 1);
            panel_recipes.Invalidate();
            MakeRecipeViewdata();
            create_icon_in_grid();
        }

        private RecipeProgressViewData viewdata_selected;
        /// <summary>
        /// The loot starts at the player's position, height and facing, and is queued on the
        /// current map.
        /// </summary>
        private void create_map_loot(Game_BaseItem item_id, int amount, Game_Actor target = null)
        {
            Game_Loot loot = new Game_Loot();
            loot.raccolta_enabled_at_drop = false;
            loot.orig_x = player.x;
            loot.orig_y = player.y;
            loot.z = player.z;
            loot.amount = amount;
            loot.item = item_id;
            loot.direction = player.direction;
            loot.target = target;
            GameLogic.map.enqueue_loot(loot);
        }

        /// <summary>
        /// Removes the arrow sprites and their input handlers, hides and disables every recipe
        /// button, hands selection back to the grid, and restores the summary label.
        /// </summary>
        public void inspect_mode_end()
        {
            recipes_label.scroll_text = false;
            inspect_recipe_mode = false;
            for (int i = 0; i < arrows.Length; i++)
            {
                if (arrows[i] != null)
                {
                    InputManager.DetachAllHandlersFrom(arrows[i], player_index);
                    arrows[i].dispose();
                    arrows[i] = null;
                }
            }

			for (int i = 0; i < max_recipe_rows; i++)
            {
                foreach(Control_RecipeIcon c in recipe_buttons[i])
                {
                    c.active = false;
                    c.selectable = false;
                    c.visible = false;
                }
            }
            grid.active = true;
            Control.ForceSelect(player_index, grid, true);

            recipes_label.text = text_recipe_saved;
        }

        /// <summary>
        /// Position inside the inspected row, set by on_recipe_selected and skipped by the row
        /// drawing.
        /// </summary>
        private int recipe_inspect_index;
        /// <summary>
        /// True when opened from the inventory: this selects the player's own statistics, droppable
        /// tools, and no animation.
        /// </summary>
        public bool from_inventory;
        /// <summary>
        /// An empty row plays the buzzer and stays on the grid. Otherwise only the selected row's
        /// buttons become active, visible and selectable, arrows are added on touch UIs, the grid
        /// is deactivated, and the row's first button is selected.
        /// </summary>
        private void inspect_mode_start()
        {
            if (recipe_buttons[grid.index].Count == 0)
            {
                Sound.play_buzzer();
                return;
            }

            inspect_recipe_mode = true;

            if (InputManager.touch_friendly_ui)
            {
                create_arrows(grid.index);
            }

            for (int i = 0; i < max_recipe_rows; i++)
            {
                foreach (Control_RecipeIcon c in recipe_buttons[i])
                {
                    c.active = i == grid.index;
                    c.visible = c.active;
                    c.selectable = c.active;
                    c.Invalidate();
                }
            }
            grid.active = false;
            Control.ForceSelect(player_index, recipe_buttons[grid.index][0], true);
        }
        Sprite[] arrows = new Sprite[2]; //0 left 1 right
 
        /// <summary>
        /// Builds the two arrow sprites beside a grid row. Each is a 66 by 66 bitmap into which an
        /// icon-set icon, trimmed by one pixel on each side, is copied. The left arrow sits just
        /// left of the row and the right arrow just right of it, both centred vertically. Drag
        /// handlers are attached only for player 0.
        /// </summary>
        private void create_arrows(int index)
        {
            Rect bounding = grid.item_rect(index);
            for (int i = 0; i < arrows.Length; i++)
            {
                Sprite arrow = arrows[i];
                arrow = Sprite.Create();
                arrow.viewport = viewport;
                arrow.visible = true;
                arrow.z = this.z + 5;
                arrow.bitmap = GraphicCache.system("IconSetSquared");
                arrow.bitmap = new Bitmap(66, 66);
                arrow.bitmap.clear();

                if (i == 0)
                {
                    int icon_id = DataBase.system.terms.commands[137].icon_index;
                    Rect from_iconset = IconSet.rect(icon_id);
                    from_iconset.Inflate(-1, -1);
                    arrow.bitmap.blt(arrow.bitmap.rect, GraphicCache.system("IconSetSquared"), from_iconset);
                    arrow.x = this.x + bounding.x - (int)(arrow.width * arrow.zoom_x);
                    arrow.y = this.y+bounding.y+(bounding.height/2) - (int)(arrow.height * arrow.zoom_y) / 2;
                    if (player_index == 0)
                    {
                        InputManager.AddHandler(new DragOperation(arrow_left_pressed,
                        arrow_released, arrow, false, false), arrow);
                    }

                }
                else
                {
                    int icon_id = DataBase.system.terms.commands[138].icon_index;
                    Rect from_iconset = IconSet.rect(icon_id);
                    from_iconset.Inflate(-1, -1);
                    arrow.bitmap.blt(arrow.bitmap.rect, GraphicCache.system("IconSetSquared"), from_iconset);
                    arrow.x = this.x + bounding.x + bounding.width;
                    arrow.y = this.y + bounding.y + (bounding.height / 2) - (int)(arrow.height * arrow.zoom_y) / 2;
                    if (player_index == 0)
                    {
                        InputManager.AddHandler(new DragOperation(arrow_right_pressed,
                        arrow_released, arrow, false, false), arrow);
                    }
                }

               
                
                add_child(arrow);
                arrows[i] = arrow;
            }


        }

        /// <summary>
        /// Hold-to-repeat for the arrows. next_press_timer counts press callbacks until the next
        /// move, with -1 meaning move now; after each move the delay drops by 3, down to
        /// next_press_timer_min. A delay T needs T+1 decrements before the next call moves, so a
        /// held arrow moves on the first call and then after gaps of 12, 9, 6, 4, 4 calls.
        /// </summary>
        int next_press_timer = -1;
        int next_press_timer_min = 2;
        int next_press_timer_accelerated = 10;
        int next_press_timer_max = 10;
        /// <summary>
        /// Releasing resets both the countdown and the delay, so the next press moves at once and
        /// starts slow again.
        /// </summary>
        private bool arrow_released(Vector2 arg, IScreenElement isce)
        {
            next_press_timer_accelerated = next_press_timer_max;
            next_press_timer = -1;
            return true;
        }
        private bool arrow_left_pressed(Vector2 arg1, Vector2 arg, IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                inspect_mode_left();
            }
            else
            {
                next_press_timer -= 1;
            }

            return true;
        }
        private bool arrow_right_pressed(Vector2 arg1, Vector2 arg, IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                inspect_mode_right();
            }
            else
            {
                next_press_timer -= 1;
            }

            return true;
        }

        /// <summary>
        /// Set only by terminate, once the window has agreed to close.
        /// </summary>
        public bool termination_requested;

        /// <summary>
        /// Called both by cancel and by the close button, and the arrows are removed first. While
        /// the animation is still running, it only halves every pause and keeps the window open: a
        /// first press turns 60, 10 and 30 into 30, 5 and 15, and a second into 15, 2 and 7. Once
        /// the animation is done, a summary adds stats_to_show to every player's totals before
        /// termination_requested is set.
        /// </summary>
        private bool terminate()
        {
            for (int i = 0; i < arrows.Length; i++)
            {
                if (arrows[i] != null)
                {
                    InputManager.DetachAllHandlersFrom(arrows[i], player_index);
                    arrows[i].dispose();
                    arrows[i] = null;
                }
            }
            if(procedure!=null)
            {
                show_feedback_pause /= 2;
                show_effect_pause /= 2;
                number_pause /= 2;
                long_number_pause /= 2;
                return true;
            }

            if(!from_inventory)
            {
                for (int i = 0; i < GameLogic.players.Length; i++)
                {
                    GameLogic.statistics[i].AddToTotal(stats_to_show);
                }
                
            }
            
            termination_requested = true;


            return true;
        }

        protected override void on_selection_changed()
        {
            base.on_selection_changed();
            
        }

        protected int cell_size_spacing { get { return 52; } }
    }
}
