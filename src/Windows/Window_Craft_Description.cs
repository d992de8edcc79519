/*
 * Shows crafting details for an item through one Control_ItemDescription_Panel that fills the
 * window contents. Callers set a reference item, and optionally a ready preview, and fill the
 * ingredient lists. refresh then builds a CraftedProperties preview from the reference item's
 * class, its object id and the ingredient ids, and passes preview, reference, category text, usage
 * and amount to the panel. Selecting an ingredient adds that single item to the ingredients read
 * before the next refresh. Most other members forward settings or actor and item selections to the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Windows
{
    public class Window_Craft_Description : Window_DB_Base
	{
        /// <summary>
        /// Stored here and handed to the description panel when make_controls_list builds it.
        /// </summary>
        EventHandler<EventClickArgs> on_control_clicked;
        EventHandler on_control_selected;
        Control_ItemDescription_Panel.Usage usage;
        public Game_BaseItem preview_item;
		/// <summary>
		/// True only when refresh built preview_item itself. A preview passed in by a caller leaves
		/// it false, so refresh keeps showing that preview instead of rebuilding it.
		/// </summary>
		bool preview_generated;
		int[] original_param_preview;
		bool versione_ridotta;

		public Control_ItemDescription_Panel description_panel;

		/// <summary>
		/// Filled by callers. refresh adds the _item_id of each non-null entry to the preview
		/// ingredients, primaries before secondaries.
		/// </summary>
		public List<Game_BaseItem> curr_primary_item = new List<Game_BaseItem>();
		public List<Game_BaseItem> curr_secondary_item = new List<Game_BaseItem>();

		Game_BaseItem reference_item;
        int reference_event_id;
        internal int amount;

        object _selected_item;

        /// <summary>
        /// usage, reference_event_id and both handlers are stored first, because make_controls_list
        /// reads them to build the description panel.
        /// </summary>
        public Window_Craft_Description(int player_index, bool ridotta, int x, int y, int width, int height, int event_id, Control_ItemDescription_Panel.Usage usage,
            EventHandler<EventClickArgs> on_clicked = null,
            EventHandler on_selected = null)
        {
            this.usage = usage;
            this.player_index = player_index;
            versione_ridotta = ridotta;
            on_control_clicked = on_clicked;
            on_control_selected = on_selected;
            set_multiplayer_opacity();
            reference_event_id = event_id;
            initialize(x, y, width, height);
            setup(null);
        }

        public void clear_window_craft_description()
        {
            description_panel.clear(null);
            description_panel.Invalidate(false);
            update();
        }

        public object selected_item
        {
            get { return _selected_item; }
            set
            {
                // The cursor sound plays on every assignment, even when the same value is assigned
                // again, and the panel is set up again from the new value each time.
                _selected_item = value;
                Rpg.Sound.play_cursor(player_index);
                description_panel.setup_description(value);
            }
        }

        public override void dispose()
		{
			base.dispose();
		}

        protected override void make_controls_list(object ext)
        {
			// The panel spans the whole contents rect and receives this window plus the stored
			// handlers. Recipes start hidden until show_recipe is set.
			description_panel = new Control_ItemDescription_Panel(null, contents.rect, reference_event_id, this, usage, on_control_clicked, on_control_selected, viewport);
			description_panel.show_recipe = false;
			add_control(description_panel);
		}

        /// <summary>
        /// Resetting preview_generated means a preview passed here is shown as given. With no
        /// preview, refresh builds one from the ingredients.
        /// </summary>
        public void set_reference_item(Game_BaseItem reference_item, Game_BaseItem preview_item = null)
		{
			this.reference_item = reference_item;
			this.preview_item = preview_item;
			preview_generated = false;
			refresh();
		}

		public string category_string_desc = "";

		/// <summary>
		/// Shows category text without an item: both item fields become null, so refresh skips
		/// building a preview and the panel gets only the category.
		/// </summary>
		public void set_reference_item(string category)
		{
            category_string_desc = category;
            
			reference_item = null;
			preview_item = null;
			refresh();
		}
        /// <summary>
        /// A preview is only generated when none was supplied. Once built it is stored in
        /// preview_item, and later refreshes rebuild it from the current ingredients until
        /// set_reference_item replaces or clears it.
        /// </summary>
        public override void refresh()
		{
			if (preview_item == null || preview_generated)
			{
				if (reference_item != null)
				{
					BaseItem bi = Crafting.new_generate(reference_item._class, reference_item.@object.id, new int[0]);
					// Ingredient ids are gathered in a fixed order: the selected preview
					// ingredient, then the primary items, then the secondary items. Example:
					// selection [id 4], primary [id 7, null] and secondary [id 2] give {4, 7, 2}.
					List<int> previews = new List<int>();
					if (selection_ingredient_preview != null && selection_ingredient_preview.Count() > 0)
					{ 
						foreach(var sel in selection_ingredient_preview)
						{
							previews.Add((int)sel._item_id);
						}
					}
					if(curr_primary_item != null)
					{
						foreach(var prim in curr_primary_item)
						{
							if(prim != null)
							{ 
								previews.Add((int)prim._item_id);
							}
						}
					}
					if(curr_secondary_item != null)
					{
						foreach(var secon in curr_secondary_item)
						{
							if(secon != null)
							{ 
								previews.Add((int)secon._item_id);
							}
						}
					}
					preview_item = new Game_BaseItem(new CraftedProperties(reference_item._class, reference_item.@object.id, previews.ToArray()));
					preview_generated = true;
				}
			}

			// Runs even with no reference item, so the panel always gets the current category,
			// usage and amount.
			description_panel.setup(preview_item, reference_item, category_string_desc, usage, amount);
        }

        List<Game_BaseItem> selection_ingredient_preview = new List<Game_BaseItem>();
		/// <summary>
		/// Keeps at most one ingredient. A null item, or one without an object, only clears the
		/// selection before refresh.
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
		/// <summary>
		/// Draws one line for each damage entry whose type isn't None and returns the next free y.
		/// If any line was drawn, half a line of spacing follows: with line_height 24 and two typed
		/// damages, y grows by 48 + 12 = 60. Non-item entries return y unchanged.
		/// </summary>
		private int draw_damage(Game_BaseItem curr_item, int y)
		{
			int original_y = y;
			if (curr_item.is_item)
			{
				foreach (var y2 in (curr_item.@object as Item).damages)
				{
					if (y2.type != Damage.DamageType.None)
					{
						draw_text(0, y, this.contents_width, line_height, y2.type.ToString(), 1);
						y += line_height;
					}
				}
				if (y != original_y)
				{
					y += line_height / 2;
				}
			}

			return y;
		}

		public bool show_current_durability
		{
			get { return description_panel.show_current_durability; }
			set { description_panel.show_current_durability = value; }
		}

		public bool show_recipe
		{
			get { return description_panel.show_recipe; }
			set { description_panel.show_recipe = value; }
		}

        /// <summary>
        /// True when any control in the flattened frame tree is selectable.
        /// </summary>
        public bool any_selectable()
        {
            return frame.Flatten(null).Any(x => (x as Control).selectable);
        }
        /// <summary>
        /// Draws nothing until original_param_preview is set. A parameter is shown when it differs
        /// from the original or is above zero, and its colour shows the direction of the change.
        /// </summary>
        private void draw_single_param(int y_loc, int[] params_preview, int x_param, int id)
        {
            if (original_param_preview != null)
            {
                
                if (original_param_preview[id] != params_preview[id] || params_preview[id] > 0)
                {
                    int delta = ((params_preview[id] - original_param_preview[id]));
                    // For ids 11 to 16 the colours are reversed: a rise is drawn red and a drop
                    // green. For other ids, original 5 and preview 8 give delta 3 and green text.
                    if (id == 11 || id == 12 || id == 13 || id == 14 || id == 15 || id == 16)
                    {
                        if (delta != 0)
                        { 
                            if (delta > 0)
                            {
                                change_color(new Color(250, 0, 0));
                            }
                            else if (delta < 0)
                            {
                                change_color(new Color(0, 250, 0));
                            }
                            else
                            {
                                change_color(normal_color);
                            }
                        }
                        else
                        {
                            change_color(normal_color);
                        }
                    }
                    else
					{
						if (delta < 0)
						{
							change_color(new Color(250, 0, 0));
						}
						else if (delta > 0)
						{
							change_color(new Color(0, 250, 0));
						}
						else
						{
							change_color(normal_color);
						}
					}

                    draw_text(x_param + 24, y_loc, this.contents_width / 2 - 24, line_height, ": " + params_preview[id].ToString(), 0);
					draw_icon(DataBase.system.terms.@params[id].icon_index, x_param, y_loc);
					// Restores the normal colour so that later text isn't tinted.
					change_color(normal_color);
				}
                else
				{
					// Unchanged ids 13 to 16 are still printed in the normal colour, even when
					// they are zero.
					if (id == 13 || id == 14 || id == 15 || id == 16)
					{
						draw_text(x_param + 24, y_loc, this.contents_width / 2 - 24, line_height, ": " + params_preview[id].ToString(), 0);
						draw_icon(DataBase.system.terms.@params[id].icon_index, x_param, y_loc);
					}
				}
            }
        }

		public void setup_for_actor(Game_Actor actor, Game_BaseItem preview_item = null)
		{
            // While the window is selected, actor updates are ignored and the panel keeps what it
            // shows.
            if(selected)
            {
                return;
            }
            // The panel is set up again only when the actor or the preview object changes by
            // reference. A first call with both null does nothing, because the cached fields start
            // null.
            if (last_actor != actor || last_preview_item != preview_item)
			{
				description_panel.setup_description(actor, preview_item);
				last_actor = actor;
				last_preview_item = preview_item;
			}
		}
		Game_Actor last_actor;
		Game_BaseItem last_preview_item;
	}
}
