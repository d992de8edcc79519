/*
 * Builds the contents of an item description panel for whatever the player has selected: inventory
 * items, equipment, placeable events and seeds, skills, states, glossary terms, actor stat sheets,
 * and the popup shown when a recipe is discovered. Each public entry point (setup,
 * setup_description, setup_equip_compare, setup_recipe_discovered) clears the children, then adds
 * labels, icon values, graphics and nested panels from top to bottom, carrying a running y that
 * helpers return or update by ref. Helpers borrow the owning window for text measuring, wrapping
 * and the current font size, which they change and then restore. Selectable children are wired to
 * the click and selection handlers passed to the constructor. Numbers for equipment and actors are
 * colored by comparing each value with a reference value.
 */
using System;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using System.Collections.Generic;
using PELRILOR.Game;
using System.Linq;
using PELRILOR.Base;
using static PELRILOR.Rpg.Recipe;
using PELRILOR.Input;
namespace PELRILOR.Windows {
    /// <summary>
    /// Panel without its own background whose children are rebuilt from scratch on every setup
    /// call. Across calls it keeps only the alternative_* fields, usage, reference_map_event_id,
    /// main_label_width and the show_* flags, so these decide how the next rebuild looks. Most
    /// layout reads lx, line_height, width, height and bottom from Control_Panel, and nearly every
    /// helper goes through window, so window must be set before any setup call.
    /// </summary>
    public class Control_ItemDescription_Panel : Control_Panel {
        /// <summary>
        /// Name shown by setup_alternate_view when setup gets a null item. While it stays null, a
        /// generic or category message is shown instead of an event view. set_reference_event fills
        /// it from a map event.
        /// </summary>
        public string alternative_name;
        /// <summary>
        /// Text shown under alternative_graphic in the alternate view. set_reference_event sets it
        /// even for events without tags, where it gets a fixed placeholder.
        /// </summary>
        public string alternative_description;
        Viewport viewport;
        public enum Usage { General, Crafting, RecipeBook, Inventory, Bestiary, States }
        /// <summary>
        /// The constructor sets this, and setup overwrites it only when given a value other than
        /// General, so a later plain setup call keeps the earlier mode. In this class it is only
        /// compared with Bestiary, where the note about carrying a weapon state is hidden.
        /// </summary>
        Usage usage = Usage.General;
        /// <summary>
        /// Graphic for the alternate event view; setup_recipe_discovered also sets it when the
        /// discovered item is an event template.
        /// </summary>
        public EventTemplate.Page.Graphic alternative_graphic;
        /// <summary>
        /// When true and the item's current durability is below its maximum, the armor and weapon
        /// panels show the current durability. Otherwise they show the maximum, compared with the
        /// reference item's maximum.
        /// </summary>
        public bool show_current_durability = true;
        /// <summary>
        /// Turns the recipe row on or off across all layouts. In setup_firstpart it also picks a
        /// single scrolling description line (true) over wrapped text (false).
        /// </summary>
        public bool show_recipe = true;
        /// <summary>
        /// Only affects the four attribute values at the bottom of the equipment's top panel. When
        /// false, they are plain numbers, or "-" for zero, with no comparison color.
        /// </summary>
        public bool show_param_updown = true;
        /// <summary>
        /// Tag ids passed to equip.matching_tags in setup_firstpart. The icon of the first match is
        /// drawn at both upper corners of the equipment's top panel, and the description is
        /// narrowed to fit between them.
        /// </summary>
        private int[] tags_to_show_in_description = { 7, 8, 9, 121, 118, 119, 120 };
        /// <summary>
        /// Stored once and attached to each selectable child created later; dispose drops the
        /// references.
        /// </summary>
        private EventHandler<EventClickArgs> on_control_clicked;
        private EventHandler on_control_selected;
        internal Game_BaseItem reference_equip_for_actor;
        /// <summary>
        /// Stays -1 until set_reference_event finds the event on the current map. It is passed to
        /// every escape-character conversion, so description text can be resolved against that
        /// event.
        /// </summary>
        int reference_map_event_id = -1;
        /// <summary>
        /// Upper limit for the equipment title width in setup_firstpart; 0 means no limit beyond
        /// the panel. setup_equip_compare sets it to width - 48 while building, so the title leaves
        /// room for the two 24-pixel icons added afterwards.
        /// </summary>
        int main_label_width = 0;
        /// <summary>
        /// The window is assigned before the reference event and before setup, because both go
        /// through window (player index, text measuring, font). Event ids of 0 or less are not
        /// looked up, so the alternative fields stay null and a null item shows the generic
        /// message.
        /// </summary>
        public Control_ItemDescription_Panel(Game_BaseItem selected_item, PELRILOR.Base.Rect rect, int reference_map_event_id, Window_DB_Base w, Usage usage = Usage.General, EventHandler<EventClickArgs> on_clicked = null, EventHandler on_selected = null, Viewport viewport = null) : base(null, rect) {
            draw_background = false;
            this.viewport = viewport;
            this.usage = usage;
            window = w;
            // Resolved before setup so that, when selected_item is null, the alternate view
            // already has the event's name, graphic and description.
            if (reference_map_event_id > 0) {
                set_reference_event(reference_map_event_id);
            }
            this.on_control_clicked = on_clicked;
            this.on_control_selected = on_selected;
            setup(selected_item);
        }
        

        /// <summary>
        /// Handlers are cleared before the base disposal so this panel no longer holds the caller's
        /// delegates once it is torn down.
        /// </summary>
        public override void dispose() {
            this.on_control_clicked = null;
            this.on_control_selected = null;
            base.dispose();
        }
        /// <summary>
        /// Looks the event up on the current map; if it is absent, nothing changes, not even
        /// reference_map_event_id. Placeable events take their name and description from
        /// placeable_events and their graphic from the template page that matches the event's
        /// current page. Other tagged events are named after their first tag and take the text of
        /// their first ShowText command. Untagged events only get a placeholder description and
        /// keep any earlier alternative_name.
        /// </summary>
        public void set_reference_event(int event_id) {
            Game_Event ev;
            if (!GameLogic.map.events.TryGetValue(event_id, out ev)) {
                return;
            }
            reference_map_event_id = event_id;
            if (ev.template.tags != null && ev.template.tags.Count() > 0) {
                if (ev.template.placeable) {
                    alternative_name = (string)DataBase.placeable_events[ev.template.id].name;
                    // Finds the current page's position among the event's pages so the template
                    // page at the same position supplies the graphic. A page that is not found
                    // gives -1, which falls back to the first template page.
                    int i = Rpg.Extensions.FindIndex(ev.pages, ev.page);
                    if (i < 0) {
                        i = 0;
                    }
                    alternative_graphic = ev.template.pages[i].graphic;
                    // The description is resolved with this event's id, so any escape codes in it
                    // refer to the event being described.
                    alternative_description = CompiledRegexGame.convert_escape_characters_game(DataBase.placeable_events[ev.template.id].description.localization, window.player_index, event_id);
                } else {
                    // Only the first tag names the event, even when it has several; its term in
                    // event_tiles_tags supplies the name.
                    int indx = ev.template.tags.FirstOrDefault();
                    alternative_name = (string)DataBase.system.terms.event_tiles_tags[indx].name;
                    alternative_graphic = ev.page.graphic;
                    // The second string of the first ShowText command is read as localized text
                    // and split into lines, which are joined with newlines. Without such a command
                    // an empty string is passed on.
                    string[] v = LocString.getArray(ev.page.list.FirstOrDefault(x => x.code == EventCommand.Code.ShowText)?.strings?[1] ?? "");
                    alternative_description = String.Join("\n", v);
                }
            } else {
                alternative_description = "No Description ;-)";
            }
        }
        /// <summary>
        /// Besides removing the children, this empties the owning window's cursor rectangle, when a
        /// window is set, so the cursor is not left over a control that no longer exists.
        /// </summary>
        internal override void clear(List<TreeNode> elements_to_clear = null) {
            base.clear(elements_to_clear);
            window?.cursor_rect.empty();
        }
        /// <summary>
        /// Builds the normal item view with a narrower title, then adds the item's icon at the left
        /// edge and the actor's icon at the right edge, each 24 pixels wide. The icons are added
        /// after setup because setup starts by clearing all children. Afterwards main_label_width
        /// stays at width rather than 0, so later setup calls cap the title at the full width.
        /// </summary>
        public void setup_equip_compare(Game_BaseItem selected_item, Game_Actor actor) {
            
            main_label_width = width - 48;
            setup(selected_item);
            main_label_width = width;
            if (selected_item != null && !selected_item.is_nil) {
                Control_IconValue icon1 = new Control_IconValue(selected_item, null, true, true);
                icon1.width = 24;
                add_child(icon1);
                Control_IconValue icon2 = new Control_IconValue(actor.actor.icon_index, null, true, true);
                icon2.width = 24; 
                icon2.x = width - 24;
                add_child(icon2);
            }
        }
        /// <summary>
        /// Lays out the recipe-discovered popup from the top: a header sentence with the recipe
        /// icon, a preview two lines tall, the item name, its description, the recipe row and a
        /// centred accept button that calls on_accept_pressed. It returns the y just past the
        /// button, so the caller can size the popup to its contents.
        /// </summary>
        internal int setup_recipe_discovered(Game_BaseItem curr_recipe, BaseItem item, Func<bool> on_accept_pressed) {
            //per disegnare quadratini con la freccia
            clear();
            int y = 0;
            int max_x = lx;
            BaseItem recipe_item = curr_recipe.@object;
            var recipe_of_p = new Game_BaseItem(recipe_item) { is_menu_icon = true };
            string str = recipe_item.ToStringEx(ListDisplayMode.IconOnly) + " " + Vocab.get("YouCanCraft") + " " + 
                         recipe_item.ToStringEx(ListDisplayMode.IconOnly);
            add_child(new Control_Label(str, 1) { x = max_x, width = width_with_spacing , allow_formatting = true, 
                y = y, height = line_height + 2, font_size = 18});
            // Steps over the header label: its line_height + 2 height plus a gap of 4.
            y += line_height + 6; // label
            // Ids above 2000 stand for event templates, found by subtracting 2000; for example id
            // 2015 shows the first page graphic of template 15. Other ids are drawn as a
            // double-size icon.
            if (item.id > 2000) {
                int event_id = item.id - 2000;
                EventTemplate event_tpl = DataBase.event_templates[event_id];
                int rotate_by = 0;
                // Templates tagged 114 get their graphic drawn with rotate_by 6; all others are
                // unrotated.
                if (Base.Extensions.Contains(event_tpl.tags, 114)) {
                    rotate_by = 6;
                }
                alternative_graphic = DataBase.event_templates[event_id].pages[0].graphic;
                // The preview box is inset 2 pixels and is two lines tall, the same as the icon
                // branch below, so the next step works for both branches.
                var rect = new Base.Rect(max_x + 2, y + 2, width_with_spacing, line_height * 2);
                Control_Graphics gc = null;
                add_child(gc = new Control_Graphics((Microsoft.Xna.Framework.Rectangle)rect, alternative_graphic, rotate_by: rotate_by));
            } else {
                Control_IconValue iv = new Control_IconValue(item, null, true) {
                    x = max_x + 2, y = y + 2,
                    width = width_with_spacing,
                    height = line_height * 2,
                    scale = 2
                };
                add_child(iv);
            }

            y += line_height * 2 + 6;//a quadratino
            var recipe_name = item.ToStringEx(ListDisplayMode.Name);//nome 
            add_child(new Control_Label(recipe_name, 1) {
                x = max_x, width = width_with_spacing , allow_formatting = true,
                y = y, height = line_height});
            y += line_height + 6;//a nome
            // No space before or after the text, at most 3 rows and a fixed 18-point font; the
            // returned y is just below the last row.
            y = write_on_more_lines(0, y, (string)item.description, width_with_spacing, width_with_spacing, 1, 0, 0, null, 3, 18);

            // An extra line of space only when there is a description, so an item without text
            // does not leave a gap above the recipe.
            if (!string.IsNullOrWhiteSpace((string)item.description)) {
                y += line_height;
            }
            y += 12;

            string button_text = Vocab.get("recipe_discovered_button");
            int text_width = window.measure_text_ex(button_text).max_x;
            // The button is the text width plus 12, but never wider than the panel plus 12, and it
            // is centred. For example, with width 300 and text 100 wide it is 112 wide at x + 94.
            int button_width = System.Math.Min(width, text_width) + 12;
            int button_x = x + Convert.ToInt32((width - button_width) / 2);
            // Drawn straight on this panel, with ingredient colors not checked against the
            // inventory and icons not selectable. The recipe row sits at the current y, and the
            // next step moves past it.
            setup_recipe(ref y, item, 24, null, true, false);
            y += line_height + 6;
            // Touch layouts get a fixed 48-pixel button so it is big enough to tap; otherwise it
            // follows the line height.
            int button_height = InputManager.touch_friendly_ui ? 48 : line_height + 4;
            add_child(new Control_Button(button_text, on_accept_pressed) {
                        x = button_x,
                        width = button_width, 
                        y = y,
                        height = button_height
                        });
            return y + button_height + 6;
        }

        /// <summary>
        /// Main entry point. A null item goes to the alternate view. Recipe items with tag 20 are
        /// first swapped for the item they make, or turned into a list when they make several.
        /// Event items and seeds get an event view, equipment gets the stat panels, and other items
        /// get a title, an optional tile preview, a description and either the usable-item grid or
        /// a plain effect list. original_item is what values are compared with; when it is missing,
        /// the item is compared with itself, so no value is colored.
        /// </summary>
        public void setup(Game_BaseItem selected_item, Game_BaseItem original_item = null, string alternate_text = "",
                Usage usage = Usage.General, int amount = 0) {
            clear();
            //per disegnare quadratini con la freccia
            int y = 0;
            const int line_spacing = 9; //voci da disegnare
            // Spacing left over when the height is split into nine rows. For example, height 300
            // and line_height 24 give (300 - 216) / 9 = 9 pixels. It only feeds max_height, which
            // the equipment path uses as its row step.
            int vspacing = ((height - (line_spacing * line_height)) / line_spacing);
            int lines_drawn = (height / (line_height + vspacing));
            if (usage != Usage.General) {
                this.usage = usage;
            }
            // A null item shows either the reference event set earlier or a text message: the
            // caller's category text if given, otherwise the generic no-information text.
            if (selected_item == null) {
                y = setup_alternate_view(y, passed_desc_for_category: alternate_text);
                return;
            }
            bool operate_on_original_item = original_item != null;
            if (original_item == null) {
                original_item = selected_item;
            }
            BaseItem baseItem = selected_item.@object;
            int max_height = line_height + vspacing + 4;

            if (selected_item == null || selected_item.is_nil || baseItem == null) {
                return;
            }

            // An item tagged 20 that has an entry in items_unlocked_by_recipe_id is treated as a
            // recipe. Its possible outputs are gathered, skipping outputs that are themselves
            // tagged 20 and outputs whose recipe needs a game switch that is currently off.
            if (selected_item.is_item && selected_item.has_tag(20)
                   && DataCache.items_unlocked_by_recipe_id.ContainsKey(
                       selected_item.@object.id)) {
                var elements = DataCache.items_unlocked_by_recipe_id[selected_item.@object.id];
                var all_estimated_items = new List<BaseItem>();
                // Records the kind of the last accepted output: 0 item, 1 weapon, 2 armor. It only
                // matters when exactly one output is left.
                int est_item_Index = -1;
                
                foreach (var tuple in elements) {
                    BaseItem est = null;
                    int indx = -1;
                    switch (tuple.Item1) {
                        case ItemType.item:
                            est = DataBase.all_items[tuple.Item2];
                            if (est.has_tag(20)) {
                                continue;
                            }
                            indx = 0;
                            break;
                        case ItemType.weapon:
                            est = DataBase.weapons[tuple.Item2];
                            indx = 1;
                            break;
                        case ItemType.armor:
                            est = DataBase.armors[tuple.Item2];
                            indx = 2;
                            break;
                    }
                    Recipe rec = est.get_recipe();
                    // Hides outputs still locked behind a switch, so the player is not shown
                    // something the recipe cannot make yet.
                    if (rec.ingredients.Any(x => x.type == IngredientType.Switch && GameLogic.switches[x.id] == false)) {
                        continue;
                    }
                    if (est != null) {
                        all_estimated_items.Add(est);
                        est_item_Index = indx;
                    }
                }

                if (all_estimated_items.Count > 0) {
                    // Several outputs: only the recipe's name and a list of the possible results
                    // are shown, and the method returns without the normal item view.
                    if (all_estimated_items.Count > 1) {
                        // MULTIPLE FINAL RESULTS!
                        add_child(new Control_Label(selected_item.@object.gameplay_name, 0) {
                            x = 0, y = 0, height = line_height, width = width
                        });
                        add_child(new Control_ListBox(all_estimated_items.Select(x => x.ToStringEx(ListDisplayMode.IconName)).ToList(), text_pos_callback: null){ 
                            // Centres a block of 13 lines vertically and puts the list after the
                            // first of those lines. For example, height 360 and line_height 24
                            // give y = 24 + 24 = 48 and a list 288 pixels tall.
                            x = 0, y = (height - 13 * line_height) / 2 + line_height, width = width, 
                            height = line_height * 13 - line_height, allow_text_formatting = true,
                            active = true, selectable= true
                        });
                        return;
                    }
                    else {
                        // Exactly one output: the panel describes that output instead of the
                        // recipe. Items go through GameLogic.implementItem, equipment is wrapped
                        // directly, and the comparison item is reset to the output so nothing is
                        // colored.
                        BaseItem the_one = all_estimated_items.FirstOrDefault();
                        if (est_item_Index == 0) {
                            selected_item = GameLogic.implementItem(the_one.id);
                        }else if (est_item_Index == 1) {
                            selected_item = new Game_BaseItem(the_one);
                        }else if (est_item_Index == 2) {
                            selected_item = new Game_BaseItem(the_one);
                        }
                        original_item = selected_item;
                        baseItem = selected_item.@object;
                    }
                }
            }



            if (baseItem is Item) {
                // Items with ids above 2000, and seeds, are shown like placed events: title, large
                // graphic, description, tag icons and recipe. They then return early.
                if (baseItem.id > 2000 || selected_item.is_seed) {
                    int event_id = baseItem.id - 2000;
                    // A seed takes its event from its EVENTID_TO_PLACE feature, or template 0 when
                    // it has none, instead of id - 2000.
                    if (selected_item.is_seed) {
                        var feat = selected_item.features.FirstOrDefault(x => x.code == FeatureCode.EVENTID_TO_PLACE);
                        event_id = feat?.data_id ?? 0;
                    }
                    List<int> tag_icon = new List<int>();
                    // For non-seeds, each template tag whose term has an icon is collected and
                    // later drawn as a crafting tag icon below the description.
                    if (!selected_item.is_seed && DataBase.event_templates[event_id].tags != null) {
                        foreach (int tg in DataBase.event_templates[event_id].tags) {
                            if (DataBase.system.terms.event_tiles_tags[tg].icon_index > 0) {
                                tag_icon.Add(tg);
                            }
                        }
                    }
                    
                    //change page to show
                    var feat11 = selected_item.features.FirstOrDefault(x => x.code == FeatureCode.EVENTID_TO_SHOW);
                    // An EVENTID_TO_SHOW feature changes only which template's graphic is drawn.
                    // The tags above were already read from the original template.
                    event_id = feat11?.data_id ?? event_id;
                    string description = CompiledRegexGame.convert_escape_characters_game(baseItem.description.localization, window.player_index, reference_map_event_id);
                    // Seeds also get the item effect list below the event view, through
                    // setup_item. Non-seeds pass baseItem so their tags can be listed when the
                    // description is empty.
                    if (selected_item.is_seed)
                    {
                        y = setup_as_event(y, (string)baseItem.name, DataBase.event_templates[event_id].pages[0].graphic, description,
                                    tag_icon.ToArray(), amount);
                        setup_item(y, selected_item.features, selected_item.@object as Item);
                        
                    }
                    else {
                        setup_as_event(y, (string)baseItem.name, DataBase.event_templates[event_id].pages[0].graphic, description,
                                    tag_icon.ToArray(), amount, baseItem);
                    }

                    if (this.show_recipe) {
                        // The recipe is anchored 25 pixels above the panel's bottom, whatever
                        // height the content above reached.
                        y = bottom - 25;
                        setup_recipe(ref y, baseItem, 24);
                    }

                    
                    return;
                }
            }
            // Centres a 24-pixel icon in a quarter of two thirds of the width; for width 300, w is
            // 200 and the margin is (50 - 24) / 2 = 13. The margin is used as the title's x.
            var w = width / 3 * 2;
            var marginIcon = ((w / 4) - 24) / 2;
            var dx = marginIcon;
            int val = 0;
            // Both feature lists are stripped of ingredient-conditional blocks before anything
            // reads them, so bonuses that depend on crafting are not shown as fixed stats.
            ExtractFeatures(selected_item, original_item, out var features, out var original_features);
            
            if (selected_item.is_equip) {
                dx = setup_equip(selected_item, original_item, ref y, ref max_height, w, marginIcon, ref val, 
                    features, original_features, baseItem, amount);
                return;
            }

            // A stack of more than one is titled like "Name x3"; amounts of 0 or 1 show the plain
            // name.
            if (amount <= 1) {
                this.add_child(new Control_Label(baseItem.gameplay_name) { y = 0, x = dx, height = line_height });
            }
            else {
                this.add_child(new Control_Label(string.Format("{0} x{1}", baseItem.gameplay_name, amount)) { y = 0, x = dx, height = line_height });
            }
            var item = selected_item.@object as Item;
            // Anything that is not an Item, once equipment has been handled, gets only its title.
            if (item == null)
                return;
            y += (line_height / 2);
            // Ids above 1000 are shown with a tile preview. Their scope is set to None on the
            // object, so the ingredient branch of the checks below is the one taken.
            if (baseItem.id > 1000) {
                y += setup_icon_block(baseItem.id, y);
                y += line_height;
                item.scope = UsableItem.Scope.None;
            }
            else {
                y += (line_height / 2);
            }

            // Only a non-empty description is wrapped: up to 4 rows, 6 pixels of space_under and
            // the default 10 of space_init.
            if (selected_item.@object.description.localization.Length > 0) {
                y = write_on_more_lines(0, y, selected_item.@object.description.localization,
                                    width_with_spacing, width_with_spacing, 1, 6, 0, null, 4);//-1 -> dynamic fontsize
            }

            Item content = selected_item.item_object;
            // Consumable items that can be used at some time and have a target get the skill-like
            // layout (damage type, targets, effect grid). Everything else gets the plain line list
            // from setup_item.
            if (selected_item.is_usableItem &&
                    content.consumable &&
                    content.occasion != UsableItem.Occasion.Never &&
                    content.scope != UsableItem.Scope.None) {
                y = setup_usableItem(y, features, item);
            }
            else {
                y = setup_item(y, features, item);
            }
        }

        /// <summary>
        /// Draws a map tile as a 64 by 112 preview centred in the panel. The tile is
        /// DataBase.tiles[icon_index - 1000]: its top face goes at the top, and when it has a wall
        /// tile, two 24-pixel wall strips go underneath. It returns the preview height, or 0 when
        /// the tile entry or bitmap is missing.
        /// </summary>
        private int setup_icon_block(int icon_index, int y) {
            y = y + line_height;
            var bmp = new Bitmap(64, 112);//grande quanto un blocco
            // Places the bitmap's centre on the panel's centre. For width 300 this gives x = 300 -
            // 32 - 150 = 118, so the 64-pixel preview spans 118 to 182.
            var control = new Control_Bitmap(bmp, bmp.rect) { x = this.width - (bmp.width / 2) - (this.width / 2), y = y, width = bmp.width, height = bmp.height };
            this.add_child(control);
            TileInfo ti = DataBase.tiles[icon_index - 1000];
            if (ti == null) {
                return 0;
            }
            var bmp_tiles = GraphicCache.tileset(ti.bitmap_name);
            if (control.bitmap == null) {
                return 0;
            }
            var srcRect = new Base.Rect(0, 0, 64, 64);
            var destRect = new Base.Rect(0, 0, 64, 64);
            // An autotile's top face is a 64-pixel square at column x * 64 and row y * 96 + 32,
            // skipping 32 rows of its 96-pixel block. A plain tile is a 32-pixel cell at x * 32, y
            // * 32, while the destination stays 64 by 64.
            if (ti.autotile) {
                srcRect.x = ti.x * 64;
                srcRect.y = (ti.y * 96) + 32;
            } else {
                srcRect.x = ti.x * 32;
                srcRect.y = (ti.y * 32);
                srcRect.width = 32;
                srcRect.height = 32;
            }
            control.bitmap.blt(destRect, bmp_tiles, srcRect);
            // Drawing order matters: the top face first, then, when the wall tile has a wall of
            // its own, that third tile's face over the same 64-pixel square, then the wall strips
            // below.
            if (ti.wall_id > 0) {
                var TTi = DataBase.tiles[(int)ti.wall_id];
                
                if (TTi.wall_id > 0) {
                    var TTTi = DataBase.tiles[(int)TTi.wall_id];
                    var dr = new Base.Rect(0, 0, 64, 64);
                    var b_tiles = GraphicCache.tileset(TTTi.bitmap_name);
                    var ssrc = new Base.Rect(0, 0, 64, 64);
                    ssrc.x = TTTi.x * 64;
                    ssrc.y = (TTTi.y * 96) + 32;
                    control.bitmap.blt(dr, b_tiles, ssrc);
                }
                
                var dest2 = new Base.Rect(0, 64, 64, 24);
                var bmp_tiles2 = GraphicCache.tileset(TTi.bitmap_name);
                var src2 = new Base.Rect(0, 0, 64, 24);
                // Autotile wall rows are 48 pixels apart, so a wall tile at row 2 reads from y 96;
                // plain tiles use 32-pixel cells.
                if (TTi.autotile) {
                    src2.x = TTi.x * 64;
                    src2.y = (TTi.y * 48);
                } else {
                    src2.x = TTi.x * 32;
                    src2.y = (TTi.y * 32);
                }
                control.bitmap.blt(dest2, bmp_tiles2, src2);
                // Both rectangles move down 24 together, so the second blit copies the next 24
                // source rows into pixels 88 to 112 and fills the rest of the 112-pixel bitmap.
                dest2.y += 24;
                src2.y += 24;
                control.bitmap.blt(dest2, bmp_tiles2, src2);
            }

            return control.height;
        }

        /// <summary>
        /// Wraps text into one label per row, lowering the font until it fits in max_line rows, and
        /// returns the y below the last row plus space_under. The font size is chosen as follows: a
        /// fixed_font_size above 0 is used as given with line_height = size + 2; otherwise max_line
        /// above 3 uses 18/20 and anything else uses 16/18. line_height and the window font are
        /// restored before returning, so callers see no lasting change.
        /// </summary>
        private int write_on_more_lines(int x, int y, string text, int available_width_line0, int available_width_lines,
                              int padding, int space_under = 18, int space_init = 10, Control_Panel panel = null,
                              int max_line = 3, int fixed_font_size = -1) {
            // space_init is added before the window check, but the early return gives 0 instead of
            // y.
            y += space_init;
            var prev_line_height = this.line_height;
            if (window == null || window.contents == null) {
                return 0;
            }
            int previous_font_size = window.contents.font.size;
            if (fixed_font_size > 0) {
                window.contents.font.size = fixed_font_size;
                this.line_height = fixed_font_size + 2;
            }
            else if (max_line > 3) {
                this.line_height = 20;
                window.contents.font.size = 18;
            }
            else {
                this.line_height = 18;
                window.contents.font.size = 16;
            }

            string the_text = CompiledRegexGame.convert_escape_characters_game(text, window.player_index, reference_map_event_id);
            var desc_rows = window.TextWrap2(the_text, available_width_line0, available_width_lines);
            
            // Each step lowers the font by 2 and wraps again. Starting at 18 with 5 rows for a
            // limit of 3, it tries 16, 14, and so on, and stops at 10 even if the text still has
            // too many rows.
            while (desc_rows.Count > max_line && window.contents.font.size > 10) {
                window.contents.font.size -= 2;
                desc_rows = window.TextWrap2(the_text, available_width_line0, available_width_lines);
            }

            // Empty text wraps to a single empty row; nothing is drawn then, but y still gets
            // space_init and the trailing space_under.
            if (!(desc_rows.Count == 1 && desc_rows[0] == "")) {
                for (var i = 0; i < desc_rows.Count; ++i) {
                    // The first row is pushed down by space_under and each later row by
                    // line_height. For example, space_init 10, space_under 18 and 3 rows of 18
                    // return y + 10 + 18 + 36 + 18 = y + 82.
                    if (i == 0) {
                        y += space_under;
                    }
                    else {
                        y += this.line_height;
                    }
                    string row = desc_rows.ElementAtOrDefault(i);
                    // Rows are trimmed and blank ones get no label, but they still take up a row
                    // of vertical space.
                    row = row.Trim();
                    if (!string.IsNullOrEmpty(row)) {
                        var control = new Control_Label(row, padding) { y = y, height = this.line_height, padding = 1, allow_formatting = true };

                        // The first row is moved right by x on top of lx and uses
                        // available_width_line0, so it can sit between side icons. Later rows
                        // start at lx with the full available_width_lines.
                        if (i == 0) {
                            control.x += x + lx;
                            control.width = available_width_line0;
                        }
                        else {
                            control.x = lx;
                            control.width = available_width_lines;
                        }
                        // The label uses the size that fitted, not the size picked at the start.
                        control.font_size = window.contents.font.size;
                        if (panel == null) {
                            add_child(control);
                        }
                        else {
                            panel.add_child(control);
                        }
                        
                    }
                }
            }
            this.line_height = prev_line_height;
            y += space_under;
            window.contents.font.size = previous_font_size;
            return y;
        }

        /// <summary>
        /// Draws a "Recipe:" label followed by one icon per drawable ingredient, left to right, on
        /// this panel or on the given panel. Recipe, Yields and Talent slots get no icon, Secondary
        /// ingredients are put in parentheses, and items without a recipe add nothing. y is read
        /// but not changed.
        /// </summary>
        private void setup_recipe(ref int y, BaseItem baseItem, int IconValueW, Control_Panel panel = null, bool fixed_color = false, bool selectable_control = true) {
            var recipe = baseItem.get_recipe();
            int num_items_on_workbench = 0;
            int child_width = 92;
            if (recipe == null) {
                return;
            }

            // Sorted by slot type so ingredients appear grouped; OrderBy is stable, so ingredients
            // of the same slot type keep their recipe order.
            List<RecipeIngredient> rec_ingr = recipe.ingredients.ToList().OrderBy(o => o.slot_type).ToList();
            bool show_item_condition = false;
            // For equipment that has durability, in unbreakable mode, Normal, Primary and
            // Secondary counts are shown doubled through addIngredientControl's double_ingredients
            // flag.
            if (baseItem is EquipItem && GameLogic.IsUnbreakableMode == true && ((EquipItem)baseItem).base_max_durability > 0) {
                show_item_condition = true;
            }

            foreach (RecipeIngredient arr in rec_ingr) {
                if (arr.slot_type == RecipeSlotType.Workbench || arr.slot_type == RecipeSlotType.Primary ||
                   arr.slot_type == RecipeSlotType.Tool || arr.slot_type == RecipeSlotType.Normal
                    || arr.slot_type == RecipeSlotType.Secondary) {
                    num_items_on_workbench++;
                }
            }

            // With six or more drawn ingredients, the label column narrows from 92 to 68, so the
            // first icon starts at x 70 instead of 94.
            if (num_items_on_workbench >= 6) {
                child_width = 68;
            }

            int xx = child_width + 2;
            if (panel == null) {
                this.add_child(new Control_Label(Vocab.get("description_recipe") + ":", alignment: 0) { x = this.lx, y = y - 6, width = child_width, font_size = 16 });
            }
            else {
                panel.add_child(new Control_Label(Vocab.get("description_recipe") + ":", alignment: 0) { x = this.lx, y = y - 6, width = child_width, font_size = 16 });
            }
            for (int i = 0; i < rec_ingr.Count; ++i) {
                // 0 marks the first ingredient, whose cursor area stretches left over the label. 1
                // marks an ingredient followed by a slot type that is_last_element_drawn reports
                // as last, whose cursor area stretches to the window's right edge. -1 is a plain
                // square.
                int is_first_last = -1;
                if (i == 0) {
                    is_first_last = 0;
                }
                else if (i != rec_ingr.Count - 1 && is_last_element_drawn(rec_ingr[i + 1].slot_type)) {
                    is_first_last = 1;
                }
                switch (rec_ingr[i].slot_type) {
                    case RecipeSlotType.Recipe:
                        break;
                    case RecipeSlotType.Yields:
                        break;
                    case RecipeSlotType.Talent:
                        break;
                    case RecipeSlotType.Workbench:
                    case RecipeSlotType.Tool:
                        this.addIngredientControl(y, IconValueW, ref xx, rec_ingr[i], panel, false, is_first_last, fixed_color, selectable_control);
                        break;
                    case RecipeSlotType.Normal:
                    case RecipeSlotType.Primary:
                        this.addIngredientControl(y, IconValueW, ref xx, rec_ingr[i], panel, show_item_condition, is_first_last, fixed_color, selectable_control);
                        break;
                    case RecipeSlotType.Secondary:
                        // A Secondary ingredient shifts 2, draws "(" at xx - 4, shifts 8 more,
                        // draws its icon (which adds 28) and ends with ")" at xx - 5. Starting at
                        // 94, the parenthesis is at 92, the icon at 104 and the closing
                        // parenthesis at 127.
                        xx = xx + 2;
                        if (panel == null) {
                            this.add_child(new Control_Label("(", 0) { x = xx - 4, y = y - 4, width = 14 });
                        }
                        else {
                            panel.add_child(new Control_Label("(", 0) { x = xx - 4, y = y - 4, width = 14 });
                        }
                        xx = xx + 8;
                        this.addIngredientControl(y, IconValueW, ref xx, rec_ingr[i], panel, show_item_condition, is_first_last, fixed_color, selectable_control);
                        if (panel == null) {
                            this.add_child(new Control_Label(")", 0) { x = xx - 5, y = y - 4, width = 14 });
                        }
                        else {
                            panel.add_child(new Control_Label(")", 0) { x = xx - 5, y = y - 4, width = 14 });
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true only for slot types outside the seven listed, such as Yields, meaning the
        /// ingredient before such an entry gets the stretched cursor area.
        /// </summary>
        private bool is_last_element_drawn(RecipeSlotType slot_type) {
            if (slot_type == RecipeSlotType.Workbench || slot_type == RecipeSlotType.Tool || slot_type == RecipeSlotType.Primary ||
                  slot_type == RecipeSlotType.Normal || slot_type == RecipeSlotType.Secondary || slot_type == RecipeSlotType.Talent ||
                  slot_type == RecipeSlotType.Recipe) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects text lines for an item: when it has a scope, the scope, its non-None damages
        /// and its effects; then its tags and bag features. The lines are drawn by draw_all_lines,
        /// with the recipe at the bottom. Effects that add or remove a state or chain a skill are
        /// remembered by line index so those lines become selectable.
        /// </summary>
        private int setup_item(int y, List<BaseItem.Feature> features, Item item) {
            var indes__and_indexes = new List<Tuple<int, UsableItem.Effect>>();
            var lines = new List<string>();
            
            //desc ingredient
            string desc;
            if (item.scope == UsableItem.Scope.None) {
                desc = Vocab.get_ex("desc_ingredient");
            }
            else {
                // The scope number is formatted with two digits to build the vocabulary key, so
                // scope 3 reads "scope_03".
                desc = Vocab.get_ex("scope_{0:00}", (int)item.scope);
            }

            if (item.scope != UsableItem.Scope.None) {
                lines.Add(desc);
                //extract damages
                foreach (var v in item.damages) {
                    if (v.type != Damage.DamageType.None) {
                        lines.Add(v.ToStringEx(0));
                    }
                }

                //extract effects
                foreach (var item_effect in item.effects) {
                    // Common events and ingredient markers are never listed, and hunger, thirst
                    // and sleep recovery are left out outside survival mode.
                    if (item_effect.code != EffectCode.COMMON_EVENT && item_effect.code != EffectCode.DIRECT_INGREDIENT && item_effect.code != EffectCode.REVERT_INGREDIENT) {//nohungerthirst
                        if ((item_effect.code == EffectCode.RECOVER_HUNGER || item_effect.code == EffectCode.RECOVER_THIRST
                                || item_effect.code == EffectCode.RECOVER_SLEEP) && GameLogic.IsSurvivalMode == false) {
                            continue;
                        }
                        if (item_effect.code == EffectCode.ADD_STATE || item_effect.code == EffectCode.REMOVE_STATE || item_effect.code == EffectCode.CHAINED_SKILL) {
                            // lines.Count is read before the effect's line is added, so it is
                            // exactly the index that line will have.
                            indes__and_indexes.Add(new Tuple < int, UsableItem.Effect>(lines.Count, item_effect));                            
                        }                        
                        lines.Add(item_effect.ToString());
                    }
                }
            }

            add_tags_and_features_to_lines(item, features, lines);
            // The space kept free at the bottom is line_height - lx, which leaves the bottom strip
            // where the recipe row goes.
            y = draw_all_lines(y, line_height - lx, indes__and_indexes, lines);

            if (this.show_recipe) {
                y = bottom - 25;
                setup_recipe(ref y, item, 24);
            }
            return y;
        }

        /// <param name="index_lines_selectable">(Index)</param>
        private int draw_all_lines(int start_y, int space_bottom, List<Tuple<int, UsableItem.Effect>> index_lines_selectable, List<string> lines) {
            int index = 0;
            int y = start_y;
            
            int height = bottom - y - space_bottom;//bottom di tutto - y corrente - bottom correction fisso = height disponibile da riempire
            int max_line_height = System.Math.Min(line_height, height / (lines.Count));
            int font_size = max_line_height / 4 * 4;
            foreach (string strt in lines) {
                if (strt == null) {
                    // A spacer is half a row. When rows were shrunk and the spacer is the first
                    // line, it takes half of what is left after the other rows instead: 100 pixels
                    // for 5 lines of 20 give (100 - 80) / 2 = 10.
                    if (max_line_height == line_height || y != start_y) {
                        y = y + (max_line_height / 2);
                    }
                    else {
                        y = y + (height - (max_line_height * (lines.Count - 1)) )/ 2;//riempimento se c'e sola riga in mezzo
                    }
                }
                else {
                    var control = new Control_Label(strt) { allow_formatting = true, y = y, height = max_line_height, font_size = font_size };
                    if (index_lines_selectable != null) {
                        // A line whose index was recorded becomes selectable. Its tag is the state
                        // whose id is the first matching effect's data_id, so selecting it can
                        // describe that state.
                        var valid_tuples_to_select = index_lines_selectable.Where(x=> x.Item1 == index).ToArray();
                        if (valid_tuples_to_select.Count() > 0) {
                            control.selectable = true;
                            control.tag = DataBase.states[valid_tuples_to_select.FirstOrDefault().Item2.data_id];
                            control.selected_changed += this.on_control_selected;
                            control.clicked_handler += this.on_control_clicked;
                        }
                    }
                    
                    add_child(control);
                    y = y + max_line_height;
                }
                index += 1;
            }
            return y;
        }
        /// <summary>
        /// Chooses a layout from the tag's runtime type: actor, skill, term, state or item. Items
        /// are turned into a game item and go through setup, which clears again. Any other tag
        /// leaves the panel empty. Invalidate runs in every case, so the redraw shows the new
        /// children.
        /// </summary>
        public void setup_description(object tag, Game_BaseItem preview_item = null) {
            clear();
            if (tag is Game_Actor) {
                var actor = (Game_Actor)tag;
                setup_actor(actor, preview_item);
            } else if (tag is Skill) {
                var skill = (Skill)tag;
                setup_skill(skill);
            } else if (tag is Term) {
                var term = (Term)tag;
                setup_term(term);
            } else if (tag is State) {
                var state = (State)tag;
                setup_state(state);
            }
            else if (tag is Item) {
                var item = (Item)tag;
                setup(GameLogic.implementItem(item.id));               
            }
            Invalidate(false);
            return;
        }

        /// <summary>
        /// Builds an actor's stat sheet inside one bordered panel: rows of icon/value controls for
        /// the main stats, attack element and state, hit, crit, evasion, magic and damage
        /// reduction, then separate panels for immunities and resistances. calc_preview_params
        /// supplies current values and the differences a preview item would make, and those
        /// differences decide the colors. Tab indices are threaded through each create_control
        /// call.
        /// </summary>
        private void setup_actor(Game_Actor actor, Game_BaseItem preview_item) {
            if (actor == null) {
                throw new NullReferenceException("actor was null");
            }
            int y = 0;
            int vspacing = 14;
            // With several players the sheet is packed tighter: a 4-pixel top margin instead of
            // 14, a panel 10 pixels shorter and no name title.
            if (GameLogic.players.Length > 1) {
                vspacing = 4;
            }
            const int marginIcon = 4, marginV = 12;
            const int icon_w = 24, icon_h = 24;
            int tab_index = 13;
            
            int[] params_curr;
            int[] params_diff;
            int[] xparams_curr;
            int[] xparams_diff;
            int element;
            BaseItem.Feature[] attack_state;
            BaseItem.Feature[] reverse_attack_state;
            actor.calc_preview_params(preview_item, out params_curr, out params_diff, out xparams_curr, out xparams_diff, out element, out attack_state, out reverse_attack_state);

            //Prima descrizione: fisiche
            const int stat_rows = 5;
            // Five rows of 34 pixels plus 20 gives a 190-pixel stat panel, or 180 with several
            // players.
            int h = (icon_h + 10) * stat_rows + 20;
            if (GameLogic.players.Length > 1) {
                h = (icon_h + 10) * stat_rows + 10;
            }
            var panel_stat = new Control_Panel(null, new Rect(marginIcon, vspacing, width - (2 * marginIcon), h));
            panel_stat.tab_index = 10;
            add_child(panel_stat);
            string actor_name = actor.actor.gameplay_name;
            var txp = window.measure_text_ex(actor_name);
            // The name is at most 128 pixels wide, centred over the stat panel and raised by half
            // a line so it sits on the panel's top border.
            int title_size = Math.Min(128, txp.max_x + 8);
            int title_x = panel_stat.x + ((panel_stat.width - title_size) / 2);
            if (GameLogic.players.Length == 1) {
                this.add_child(new Control_Label (actor.actor.gameplay_name) {
                    x = title_x, width = title_size, allow_formatting = true,
                    y = panel_stat.y - (line_height / 2), height = line_height 
                });
            }

            // Five icon slots and six gaps share the panel width; a 292-pixel panel gives (292 -
            // 120) / 6 = 28. Each row starts 5 pixels before the first gap.
            int hspacing = (panel_stat.width - icon_w * 5) / 6;
            int xx = hspacing - 5;
            y = vspacing;
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                this.positive_param_up_down(params_diff[0], params_curr[0]), DataBase.system.terms.@params[0].icon_index,
                DataBase.system.terms.@params[0], params_diff[0] != 0);
            // The four attributes are laid out right to left from the right edge, and
            // create_control is told to count tab indices down for them.
            xx = panel_stat.width - hspacing - icon_w - 5;

            int[] dex_str_proper_order = { 16, 15, 14, 13 };
            int[] dex_str_actor_values = { actor.WIS, actor.INT, actor.AGI, actor.STR };

            var equip = preview_item?.is_equip == true ? preview_item.equip_object : null;

            for (int i = 0; i < dex_str_proper_order.Length; ++i) {
                int indx_of_prm = dex_str_proper_order[i];
                int value = dex_str_actor_values[i];
                int old_value = value;
                // When the previewed equipment has a higher value for an attribute, its value is
                // shown, with 9999 as the old value so the difference is negative and the number
                // gets the negative color. For example, STR 5 with equipment giving 8 shows a
                // colored 8.
                if (equip != null && equip.@params[indx_of_prm] > value) {
                    old_value = 9999;
                    value = equip.@params[indx_of_prm];
                }
                tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                    this.positive_param_up_down(value, old_value), DataBase.system.terms.@params[indx_of_prm].icon_index,
                    DataBase.system.terms.@params[indx_of_prm], value != 0, null, false);
                xx -= icon_h + hspacing;
            }
            //seconda parte:ELEMENT

            y += icon_h + 10;
            xx = hspacing - 5;
            //Elemento ovvero attack elem:
            int element_at = element;
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                this.positive_param_up_down(params_diff[3], params_curr[3]), 
                DataBase.system.terms.elements[element_at].icon_index,
                DataBase.system.terms.elements[element_at], params_diff[3] != 0);
            xx += icon_h + hspacing;
            //EFFETTI
            find_correct_atk_state_to_show(attack_state, reverse_attack_state, out int curr_atk_state_percent, out int prev_atk_state_percent, out State state_to_show);
            if (state_to_show != null) {
                tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                    this.positive_param_up_down(prev_atk_state_percent, curr_atk_state_percent, "{0}%"), 
                    state_to_show.icon_index, state_to_show,
                    prev_atk_state_percent > 0 || curr_atk_state_percent > 0);
            }
            xx += icon_h + hspacing;
            //hitRate
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                this.positive_param_up_down(xparams_diff[2], xparams_curr[2], "{0}%"), 
                DataBase.system.terms.xparams[2].icon_index, DataBase.system.terms.xparams[2],
                    (xparams_diff[2] > 0));
            xx += icon_h + hspacing;
            //critical
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                this.positive_param_up_down(params_diff[8], params_curr[8], "{0}"), 
                DataBase.system.terms.@params[8].icon_index, DataBase.system.terms.@params[8],
                    params_diff[8] != 0);
            xx += icon_h + hspacing;
            //evasion
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx,
                this.positive_param_up_down(xparams_diff[0], xparams_curr[0], "{0}%"), 
                DataBase.system.terms.xparams[0].icon_index, DataBase.system.terms.xparams[0],
                (xparams_diff[0] > 0));

            y += icon_h + 10;
            // Outside classic mode an extra row shows params 4 and 11, then 1, 6 and 9. Params 4
            // and 5 are colored as higher-is-better; every other param in the first list is
            // colored as lower-is-better.
            if (!GameLogic.IsClassicMode) {
                xx = hspacing - 5;
                int[] mag_phydmg_type_and_cost = { 4, 11 };//physical
                foreach (int item in mag_phydmg_type_and_cost) {
                    string prm;
                    if (item == 4 || item == 5) {
                        prm = this.positive_param_up_down(params_diff[item], params_curr[item]);
                    }
                    else {
                        prm = this.negative_param_up_down(params_diff[item], params_curr[item]);
                    }
                    tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, prm,
                        DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item],
                        params_diff[item] != 0);
                    xx += icon_h + hspacing;
                }

                int[] mpmax_mpregeen_scap = { 1, 6, 9 };
                foreach (var item in mpmax_mpregeen_scap) {
                    tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, this.positive_param_up_down(params_diff[item], params_curr[item]),
                        DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item],
                        params_diff[item] != 0);
                    xx += hspacing + icon_h;
                }
                y += icon_h + 10;
            }
            // THIRD panel-------------------
            int[] dmg_reduction_indexes = { 0, 1, 2, 3 };
            int[] mag_prm_icons = { 5, 12 };
            // Classic mode starts this row with params 2, 4 and 5 instead of 5 and 12, and
            // continues it with 12 and 6 instead of 2, 7 and 10.
            if (GameLogic.IsClassicMode) {
                mag_prm_icons = new int[] { 2, 4, 5 };
            }
            xx = hspacing - 5;
            foreach (var item in mag_prm_icons) {
                string prm;
                if (item == 4 || item == 5) {
                    prm = this.positive_param_up_down(params_diff[item], params_curr[item]);
                }
                else {
                    prm = this.negative_param_up_down(params_diff[item], params_curr[item]);
                }
                tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, prm,
                    DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item],
                    params_diff[item] != 0);
                xx += icon_h + hspacing;

            }

            if (GameLogic.IsClassicMode) {
                mag_prm_icons = new int[] { 12, 6 };
            }else {
                mag_prm_icons = new int[] { 2, 7, 10 };
            }

            Term term = null;
            foreach (var item in mag_prm_icons) {
                if (item >= 0) {
                    string prm = this.positive_param_up_down(params_diff[item], params_curr[item]);
                    term = DataBase.system.terms.@params[item];
                    // In classic mode param 6 keeps its own value but is shown with the icon and
                    // tooltip term of param 23.
                    if (GameLogic.IsClassicMode && item == 6) {
                        term = DataBase.system.terms.@params[23];
                    }
                    int indx = term.icon_index;
                    tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, prm, indx, term, params_diff[item] != 0);
                }
                xx += hspacing + icon_h;
            }
            y += icon_h + 10;
            xx = hspacing - 5;
            // Classic mode adds one more row, for params 1 and 7, before the
            // critical/damage-reduction row.
            if (GameLogic.IsClassicMode) {
                mag_prm_icons = new int[] { 1, 7 };
                foreach (var item in mag_prm_icons) {
                    if (item >= 0) {
                        string prm = this.positive_param_up_down(params_diff[item], params_curr[item]);
                        term = DataBase.system.terms.@params[item];
                        if (GameLogic.IsClassicMode && item == 6) {
                            term = DataBase.system.terms.@params[23];
                        }
                        int indx = term.icon_index;
                        tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, prm, indx, term, params_diff[item] != 0);
                    }
                    xx += hspacing + icon_h;
                }
                y += icon_h + 10;
            }
            // crit rate. critcol
            xx = hspacing - 5;
            int hit_crit_icon = DataBase.system.terms.xparams[1].icon_index;
            string crt_prm = this.positive_param_up_down(xparams_diff[1], xparams_curr[1], "{0}%");
            term = DataBase.system.terms.xparams[1];
            tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, crt_prm, hit_crit_icon, term,
                    xparams_diff[1] != 0);
            xx += hspacing + icon_h;
            // One icon per damage-reduction index 0 to 3, using icons 80 to 83 and the terms of
            // params 18 to 21. The value is the actor's float reduction printed as is, and the
            // icon is enabled only when it is not zero.
            foreach (var item in dmg_reduction_indexes) {
                float dmg_reduct = actor.damage_reduction(item);
                tab_index = this.create_control(y, icon_w + marginV, icon_h + marginV, tab_index, panel_stat, xx, dmg_reduct.ToString(), 80 + item, DataBase.system.terms.@params[18 + item],
                    dmg_reduct != 0);
                xx += icon_h + hspacing;
            }

            //fine descrizione fisiche

            //DESCRIZIONE RESISTENCE,IMMUNITY RATE
            y = panel_stat.y + panel_stat.height + marginV;
            // Each resisted state appears once. Icons are spread evenly across the window: with
            // contents_width 300 and 3 states the gap is (300 - 12 - 72) / 4 = 54. Each icon's
            // cursor area widens by that gap, centred on the icon.
            var state_resist_ids = actor.features_set(FeatureCode.STATE_RESIST).Distinct().ToList();
            if (state_resist_ids.Count > 0) {
                int hspc = (this.window.contents_width - marginV - (state_resist_ids.Count * icon_w)) / (state_resist_ids.Count + 1);
                var panel_immune = new Control_Panel(null, new Rect(5, y, window.contents_width - 15, icon_w + marginV + marginIcon));
                this.add_child(panel_immune);
                string prm_titl = Vocab.get("immunities") + ":";
                txp = window.measure_text_ex(prm_titl);
                title_size = Math.Min(128, txp.max_x);
                title_x = panel_immune.x + ((panel_immune.width - title_size) / 2);
                Control_Label r = new Control_Label(prm_titl) { x = title_x, y = panel_immune.y - (line_height / 2), width = title_size, height = line_height, font_size = 20 };
                this.add_child(r); //TITOLO IMMUNITIES
                xx = hspc;
                int icon_y = 14; //appena sotto titolo
                foreach (var item in state_resist_ids) {
                    tab_index = this.create_control(icon_y, icon_w, icon_h, tab_index, panel_immune, xx, "", DataBase.states[item].icon_index,
                        DataBase.states[item], true, new Base.Rect(panel_immune.x + xx - hspc / 2, panel_immune.y + icon_y, icon_w + hspc, icon_w),
                        true, 3);
                    xx += hspc + icon_w;
                }
                //PIU BASSO DI TUTTE
                y = panel_immune.y + panel_immune.height + marginV;
            }
            
            // Same layout as the immunities panel, built from STATE_RATE features and placed under
            // it when both exist.
            var state_rate_ids = actor.features_set(FeatureCode.STATE_RATE).Distinct().ToList();
            if (state_rate_ids.Count > 0) {
                int hspc = (this.window.contents_width - marginV - (state_rate_ids.Count * icon_w)) / (state_rate_ids.Count + 1);
                var panel_resist = new Control_Panel(null, new Rect(5, y, window.contents_width - 15, icon_w + marginV + marginIcon));
                this.add_child(panel_resist);
                string prm_titl = Vocab.get("resistence") + ":";
                txp = window.measure_text_ex(prm_titl);
                title_size = Math.Min(128, txp.max_x);
                title_x = panel_resist.x + ((panel_resist.width - title_size) / 2);
                Control_Label r = new Control_Label(prm_titl) { x = title_x, y = panel_resist.y - (line_height / 2), width = title_size, height = line_height, font_size=20};
                this.add_child(r); //TITOLO RESISENCE
                xx = hspc;
                int icon_y = 14; //appena sotto titolo
                foreach (var item in state_rate_ids) {
                    tab_index = this.create_control(icon_y, icon_w, icon_h, tab_index, panel_resist, xx, "", DataBase.states[item].icon_index,
                        DataBase.states[item], true, new Base.Rect(panel_resist.x + xx - hspc / 2, panel_resist.y + icon_y, icon_w + hspc, icon_w),
                        true, 3);
                    xx += hspc + icon_w;
                }

            }
        }

        /// <summary>
        /// Picks the attack state to show and its chance for the actor now (curr) and with the
        /// previewed item (prev). Only the first ATK_STATE id of each set is used, and an id of 0
        /// means none. Each percentage sums that state's features, adds 0.0001 to absorb float
        /// error before truncating, so a stored 0.3 gives 30 and not 29. The previewed state wins
        /// when its chance is above 0.
        /// </summary>
        private static void find_correct_atk_state_to_show(BaseItem.Feature[] curr_features, BaseItem.Feature[] preview_features, out int curr_atk_state_percent, out int prev_atk_state_percent, out State state_to_show) {
            int curr_state_id = curr_features.set_datas(FeatureCode.ATK_STATE).FirstOrDefault();
            int prev_state_id = preview_features.set_datas(FeatureCode.ATK_STATE).FirstOrDefault();

            curr_atk_state_percent = 0;
            if (curr_state_id != 0) {
                float p = curr_features.features_sum(FeatureCode.ATK_STATE, curr_state_id);
                curr_atk_state_percent = (int)((p + 1E-04f) * 100f);
            }

            prev_atk_state_percent = 0;
            if (prev_state_id != 0) {
                float p2 = preview_features.features_sum(FeatureCode.ATK_STATE, prev_state_id);
                prev_atk_state_percent = (int)((p2 + 1E-04f) * 100f);
            }

            state_to_show = null;
            if (prev_atk_state_percent > 0) {
                state_to_show = DataBase.states[prev_state_id];
            }
            else if (curr_atk_state_percent > 0) {
                state_to_show = DataBase.states[curr_state_id];
            }
        }

        /// <summary>
        /// Makes one selectable icon/value control, hooks it to the panel's handlers and adds it to
        /// the given panel. The control gets the incoming tab index; the return value is that index
        /// plus one, or minus one when value_tab_index_add is false, which is what lets rows laid
        /// out right to left tab in order.
        /// </summary>
        private int create_control(int y, int width, int height, int value_tab_index, Control_Panel panel, int xx, string 
            text, int icon_index, object tag, bool enabled, Rect cursor_destination_rect = null, bool value_tab_index_add = true, int boost = 0) {
            Control_IconValue icon_val;
            icon_val = new Control_IconValue(icon_index, text, enabled) {
                x = xx,
                y = y,
                width = width,
                height = height,
                selectable = true,
                tag = tag,
                cursor_destination_rect = cursor_destination_rect,
                cursor_size_boost = boost,
                tab_index = value_tab_index
            };
            icon_val.selected_changed += this.on_control_selected;
            icon_val.clicked_handler += this.on_control_clicked;
            if (value_tab_index_add) {
                value_tab_index += 1;
            }
            else {
                value_tab_index -= 1;
            }

            panel.add_child(icon_val);
            return value_tab_index;
        }
        
        /// <summary>
        /// A state shows its icon and name, then each line from ToStringDescription(true) in a
        /// 20-point font, one line_height apart, starting 30 pixels below the title.
        /// </summary>
        private void setup_state(State state) {
            int y = 10;
            this.add_child(new Control_Label(state.ToStringEx(ListDisplayMode.IconName)) {
                x = lx, width = width_with_spacing, allow_formatting = true,
                y = y, height = line_height
            });
            
            y = y + line_height + 30;
            var effects = state.ToStringDescription(true);
            
            foreach (var item in effects) {
                this.add_child(new Control_Label(item) {
                    x = lx, width = width_with_spacing, allow_formatting = true,
                    y = y, height = line_height, font_size = 20
                });
                y = y + line_height;
            }

        }

        /// <summary>
        /// A term is listed with its related entries when it is an item tag (all items carrying it)
        /// or an event tile tag (all placeable events carrying it), as a list without a selection
        /// highlight. Any other term shows the text stored under its name key plus "_description",
        /// wrapped to at most 6 rows, or nothing more when that text is blank.
        /// </summary>
        private void setup_term(Term term) {
            int y = 10;
            this.add_child(new Control_Label(term.ToStringEx(false)) {
                x = lx, width = width, allow_formatting = true,
                y = y
            });
            y = y + 40;

            
            if (DataBase.system.terms.it_tags.Contains(term)) {
                int index = Rpg.Extensions.FindIndex(DataBase.system.terms.it_tags, term);
                var items = DataBase.items.Where(it => it.has_tag(index));
                var lt = new Control_ListBox(items.Select(x=> x.ToStringEx(ListDisplayMode.IconName)).ToList(), text_pos_callback: null){
                    x = 0, y = y, width = width,
                    height = line_height * 13 - line_height, allow_text_formatting = true,
                    active = true, selectable = true
                };
                lt.show_selection = false;
                add_child(lt); 
                return;
            }

            if (DataBase.system.terms.event_tiles_tags.Contains(term)) {
                int index = Rpg.Extensions.FindIndex(DataBase.system.terms.event_tiles_tags, term);
                // Only templates flagged placeable are listed, each replaced by its
                // placeable_events entry, which supplies the icon and name.
                var items = DataBase.event_templates.Where(it => it.get_tag(index) && it.placeable).Select(x => DataBase.placeable_events[x.id]).ToList();
                var lt = new Control_ListBox(items.Select(x => x.ToStringEx(ListDisplayMode.IconName)).ToList(), text_pos_callback: null){
                    x = 0, y = y, width = width,
                    height = line_height * 13 - line_height, allow_text_formatting = true,
                    active = true, selectable = true
                };
                lt.show_selection = false;
                add_child(lt);
                return;
            }

            string term_desc = Vocab.get(term.name.key + "_description");
            if (string.IsNullOrWhiteSpace(term_desc))
                return;
            write_on_more_lines(0, y, term_desc, width_with_spacing, width_with_spacing, 1, max_line: 6, fixed_font_size: - 1);
        }

        

        /// <summary>
        /// A skill shows its icon and name, its description starting from y 10 (plus the default
        /// space_init), and then the usable-item details. Without a window only the title is shown.
        /// </summary>
        private void setup_skill(Skill skill) {
            int y = 10;
            add_child(new Control_Label(skill.ToStringEx(ListDisplayMode.IconName), 0) { 
                allow_formatting = true, x = lx, width = width, height = line_height
            });
            if (this.window == null) {
                return;
            }
            y = write_on_more_lines(0, y, skill.description.localization, width_with_spacing, width_with_spacing, 1, fixed_font_size: -1);
            setup_usableItem(y, null, skill);
        }

        /// <summary>
        /// Lays out a skill or usable item in 30-pixel rows: damage type, targets (with a repeat
        /// count), cost, base damage, penetration and an optional carried-state note. Then comes a
        /// grid of effect labels, the feature lines and the recipe at the bottom. Only the first
        /// damage entry is read. The grid's size is derived from the height left after reserving
        /// room for the recipe and the feature lines.
        /// </summary>
        private int setup_usableItem(int y, List<BaseItem.Feature> features, UsableItem usableItem) {
            int vspc = 30;
            int default_font_size = 20;

            if (usableItem.damages[0].type != Damage.DamageType.None) {
                Damage.DamageType damage_type = usableItem.damages[0].type;
                // The damage type number is formatted with two digits to build the key, so type 1
                // reads "damage_01".
                string element = Vocab.get_ex("damage_{0:00}", (int)damage_type);
                add_child(new Control_Label(Vocab.get("type_skill") + " " + element, 0) { 
                    allow_formatting = true, x = lx, y = y, width = width, font_size = default_font_size
                });
                y = y + vspc;
            }
            UsableItem.Scope scope = usableItem.scope;
            int repeats = usableItem.repeats;
            string target = Vocab.get_ex("scope_{0:00}", (int)scope);
            if (repeats > 1) {
                // Repeated skills append the count, for example "  X3"; a single use shows only
                // the target text.
                add_child(new Control_Label(Vocab.get("targets_skill") + " " + target + "  X" + repeats.ToString(), 0) {
                    allow_formatting = true, y = y, x = lx, width = width, font_size = default_font_size
                });
            }
            else {
                add_child(new Control_Label(Vocab.get("targets_skill") + " " + target, 0) {
                    allow_formatting = true, y = y, x = lx, width = width, font_size = default_font_size
                });
            }
            y = y + vspc;

            Skill skill = (usableItem as Skill);
            if (skill != null) {
                string cost = generate_cost_string(skill);
                if (cost.Length > 0) {
                    add_child(new Control_Label(Vocab.get("cost_skill") + cost, 0) {
                        allow_formatting = true, x = lx, y = y, width = width, font_size = default_font_size
                    });
                    y = y + vspc;
                }
            }
            if (usableItem.damages[0].base_modifier != 0) {
                // The base damage uses the icon of command term 140, replaced by the element's
                // icon when the damage has an element id above 0.
                string spell = String.Format(@"\I[{0}]{1}", DataBase.system.terms.commands[140].icon_index, usableItem.damages[0].base_modifier);
                int elem_indx = usableItem.damages[0].element_id;
                if (elem_indx > 0) {
                    var element = DataBase.system.terms.elements[elem_indx];
                    spell = String.Format(@"\I[{0}]{1}", element.icon_index, usableItem.damages[0].base_modifier);
                }
                add_child(new Control_Label(Vocab.get("base_damage_skill") + spell, 0) {
                    allow_formatting = true, x = lx, y = y, width = width, font_size = default_font_size
                });
                y = y + vspc;
            }

            if (usableItem.damages[0].base_dr_penetration > 0) {
                add_child(new Control_Label(Vocab.get("penetration_damage_skill") + usableItem.damages[0].base_dr_penetration.ToString(), 0) {
                    allow_formatting = true, x = lx, y = y, width = width, font_size = default_font_size
                });
                y = y + vspc;
            }

            var effectcodes_to_skip = new HashSet<EffectCode>() { EffectCode.COMMON_EVENT, EffectCode.DIRECT_INGREDIENT, EffectCode.REVERT_INGREDIENT };
            if (!GameLogic.IsSurvivalMode) {
                effectcodes_to_skip.Add(EffectCode.RECOVER_HUNGER);
                effectcodes_to_skip.Add(EffectCode.RECOVER_THIRST);
                effectcodes_to_skip.Add(EffectCode.RECOVER_SLEEP);
            }
            var lines = new List<string>();
            // Skills pass null features, so only items get tag and bag lines here.
            if (features != null && features.Count > 0) {
                add_tags_and_features_to_lines(usableItem, features, lines);
            }

            // ADD_STATE effects with data_id 0 are left out of the grid and shown as the single
            // carried-state note below instead. The rest are ordered by effect code so related
            // effects sit together.
            var effects = usableItem.effects
                    .Where(x => !effectcodes_to_skip.Contains(x.code) &&
                    (x.code != EffectCode.ADD_STATE || x.data_id != 0))
                    .OrderBy(x => x.code)
                    .ToArray();
            
            bool show_recipe = this.show_recipe && usableItem.get_recipe() != null;
            // 28 pixels are kept for the recipe row and 24 per feature line, so the effect grid
            // only uses what is left.
            int recipy_height = show_recipe ? 28 : 0;
            int features_lines = 0;
            if (lines.Count > 0) {
                features_lines = lines.Count * 24;
            }
            int height_available = this.height - y - recipy_height - features_lines;
            int line_size = 32;
            if (usableItem.effects.Any(x => x.code == EffectCode.ADD_STATE && x.data_id == 0) && usage != Usage.Bestiary) {
                add_child(new Control_Label(Vocab.get("effect_carry_wp_state"), 0) {
                    allow_formatting = true, x = lx, y = y, font_size = default_font_size
                });
                y = y + vspc;
            }
            if (effects.Length > 0) {
                // eff_lines is how many 32-pixel rows fit, and max_effect the column count, at
                // least 2. For example, 100 pixels give 3 rows, so 7 effects need ceil(8 / 3) = 3
                // columns. half_point is max_effect / 2 in integer arithmetic, 1 here, and is the
                // number of effects on the first row, beside the title.
                int eff_lines = (int)(Math.Floor((float)height_available / (float)line_size));
                int max_effect = (int)Math.Max(2, Math.Ceiling((float)(effects.Length + 1) / (float)eff_lines));
                double half_point = (max_effect / 2);
                if (max_effect > 2) {
                    // With more than two columns the count is worked out again, counting the
                    // unused first-row places: ceil((7 + 3 - 1) / 3) = 3 in the example, so it
                    // stays 3 columns with half_point 1.
                    max_effect = (int)Math.Max(2, Math.Ceiling((effects.Length + max_effect - half_point) / (float)eff_lines));
                    half_point = (max_effect / 2);
                }
                    
                int half_width = 70;
                // Narrower labels for more columns, from 70 pixels for two down to 36 for six;
                // more than six columns keep 70.
                if (max_effect == 6) {
                    half_width = 36;
                }
                if (max_effect == 5) {
                    half_width = 42;
                }
                if (max_effect == 4) {
                    half_width = 48;
                }
                if (max_effect == 3) {
                    half_width = 60;
                }
                if (max_effect == 2) {
                    half_width = 70;
                }
                var title_fnt = window.measure_text_ex(Vocab.get("effects_skill"));
                int title_size = Math.Min((this.width - this.lx) / 2, title_fnt.max_x);
                int eff = 1;
                // With width 300 and 3 columns of 60, Hspacing = (300 - 180) / 4 = 30. The first
                // row starts at 60 * 2 + 30 * 3 = 210, so its half_point labels take the
                // right-hand columns beside the title.
                int Hspacing = (this.width - (half_width * max_effect)) / (max_effect + 1);
                int xx = half_width * (max_effect - (int)half_point) + (Hspacing * (max_effect - (int)half_point + 1));
                Control_Label lb = new Control_Label(Vocab.get("effects_skill"), 0) {
                    allow_formatting = true, x = lx, y = y, width = title_size, font_size = default_font_size
                };
                add_child(lb);
                int b = 0;
                foreach (var item in effects) {
                    // At most 28 effects are drawn; the rest are left out.
                    if (b == 28)
                        break;
                    ++b;
                    var ccontrl = new Control_Label(item.ToStringEx(0), 1) {
                        allow_formatting = true, x = xx, y = y, width = half_width, font_size = default_font_size, tag = item
                    };
                    // The initial effect tag is replaced by GetTagForDescription. A non-null
                    // result makes the label selectable and connects it to the handlers, so its
                    // details can be opened.
                    ccontrl.tag = item.GetTagForDescription();
                    if (ccontrl.tag != null) {
                        ccontrl.selectable = true;
                        ccontrl.selected_changed += on_control_selected;
                        ccontrl.clicked_handler += on_control_clicked;
                    }
                    else {
                        ccontrl.selectable = false;
                    }
                    // The cursor area spans one column plus a gap, starting half a gap to the
                    // left. The first effect's area extends left over the title, and the last
                    // one's extends to the window's right edge.
                    int next_imaginary_element = half_width + Hspacing;
                    int x_dest = xx - (Hspacing / 2);
                    if (b == 1) {
                        next_imaginary_element += lb.width;
                        x_dest -= lb.width;
                    }
                    else if (b == effects.Length) {
                        next_imaginary_element = window.width - x_dest;
                    }
                    ccontrl.cursor_destination_rect = new Rect(x_dest, y, next_imaginary_element, line_height);

                    add_child(ccontrl);
                    // A row ends after the first half_point effects, then after every max_effect
                    // more. With 3 columns and half_point 1: effect 1 fills row one, effects 2 to
                    // 4 row two, effects 5 to 7 row three.
                    if (eff == half_point) {
                        y = y + line_size;
                        xx = Hspacing;
                    }
                    else if (((eff - half_point) % max_effect) == 0 && eff != half_point) {
                        y = y + line_size;
                        xx = Hspacing;
                    }
                    else {
                        xx = xx + Hspacing + half_width;                        
                    }
                    eff++;
                }

                // After the loop eff is one past the last effect. y moves down once more only when
                // the last row was not full, since a full row already moved it; 7 effects give (8
                // - 1 - 1) % 3 = 0, so no extra step.
                if (((eff - half_point - 1) % max_effect) != 0) {
                    y = y + line_size;
                }
            }
            
            if (lines != null && lines.Count > 0) {
                y = draw_all_lines(y, line_height - lx, null, lines);
            }
            
            if (show_recipe) {
                y = bottom - 25;
                setup_recipe(ref y, usableItem, 24);
            }
            return y;
        }

        /// <summary>
        /// Starts with a null spacer, then adds the names of the item's TAG features from the
        /// filtered list. Then, from the item's own features, it adds a bag slot line and a
        /// specialized-tag line. Extra bag tags each go on their own line, with a comma added to
        /// the line before, so the tags read as a list.
        /// </summary>
        private static void add_tags_and_features_to_lines(UsableItem usableItem, List<BaseItem.Feature> features, List<string> lines) {
            var tags = features.Where(x => x.code == FeatureCode.TAG);
            lines.Add(null);
            string[] things_to_show = tags.Select(x => DataBase.system.terms.it_tags[x.data_id]).Select(x => x.ToStringEx(false)).ToArray();
            lines.AddRange(things_to_show);

            int bag_tags = 0;
            foreach (var feat in usableItem.features) {
                if (feat.code == FeatureCode.BAG) {
                    lines.Add(string.Format((string)DataBase.system.terms.vocab["Bag.SlotFormat"].name, feat.data_id));
                }
                else if (feat.code == FeatureCode.BAG_TAG) {
                    if (bag_tags == 0) {
                        lines.Add(string.Format((string)DataBase.system.terms.vocab["Bag.SpecializedTagFormat"].name, DataBase.system.terms.it_tags[feat.data_id].ToStringEx(false)));
                    }
                    else {
                        lines[lines.Count - 1] = lines[lines.Count - 1] + (",");
                        lines.Add(DataBase.system.terms.it_tags[feat.data_id].ToStringEx(false));
                    }
                    bag_tags += 1;
                }
            }
        }

        /// <summary>
        /// Returns the skill cost as an icon escape plus the number. An SP cost takes priority over
        /// an MP cost; with neither, or a null skill, the result is empty and the cost row is
        /// skipped.
        /// </summary>
        public string generate_cost_string(Skill skill) {

            if (skill == null) {
                return "";
            }
            string cost = "";
            int val = 0;
            if (skill.sp_cost != 0) {
                val = skill.sp_cost;
                cost = string.Format(@"\I[{0}]{1}", DataBase.system.terms.basic[6].icon_index, val.ToString());
                
            }
            else if (skill.mp_cost != 0) {
                val = skill.mp_cost;
                cost = string.Format(@"\I[{0}]{1}", DataBase.system.terms.basic[4].icon_index, val.ToString());//mana
            }
            return cost;
        }

        /// <summary>
        /// Color indices used inside the \C[n] escapes that the two param_up_down helpers produce.
        /// </summary>
        private static int positive_color = 0x3;
        private static int negative_color = 0x2;
        /// <summary>
        /// Builds the equipment view: the top panel through setup_firstpart, then armor or weapon
        /// stat panels, resistance lines, survival temperature and a skills panel. The returned xx
        /// is the dx it was given.
        /// </summary>
        private int setup_equip(Game_BaseItem selected_item, Game_BaseItem original_item, ref int y, ref int max_height, int avwidth, int dx, ref int val, List<BaseItem.Feature> features, List<BaseItem.Feature> original_features, BaseItem baseItem, int amount = 0) {
            int xx = dx;
            int vspacing = max_height;
            const int marginIcon = 12;
            int value_tab_index = 13;
            int skill_tab_index = 0;
            var item_equip = selected_item.@object as EquipItem;
            var original_item_equip = original_item.@object as EquipItem;
            // 16 pixels are left at the top for the title label that straddles the top panel's
            // border.
            y = y + 16;
            
            setup_firstpart(ref y, selected_item, original_item, max_height, value_tab_index, xx, avwidth, val, marginIcon, item_equip, original_item_equip,
                baseItem, amount);

            bool resistances_drawn = false;
            Skill[] skills = features.Where(x => x.code == FeatureCode.SKILL_ADD).Select(x => DataBase.skills[x.data_id]).ToArray();
            List<Tuple<int, Skill>> potential_skills = new List <Tuple<int, Skill>>();
            // Without fixed SKILL_ADD features, skills inside conditional ingredient blocks are
            // collected from the unfiltered features. Each is labeled with the data_id of the
            // enclosing BEGIN_INGREDIENT_IF, which later picks the item tag icon shown with it,
            // and each skill id is taken once.
            if (skills.Length == 0) {
                int label = 0;
                foreach (var feat in selected_item.features) {
                    if (feat.code == FeatureCode.BEGIN_INGREDIENT_IF) {
                        label = feat.data_id;
                        continue;
                    }
                    if (feat.code == FeatureCode.END_INGREDIENT) {
                        label = 0;
                    }
                    if (label > 0 && feat.code == FeatureCode.SKILL_ADD && !potential_skills.Any(x => x.Item2.id == feat.data_id)) {
                        potential_skills.Add(new Tuple<int, Skill>(label, DataBase.skills[feat.data_id]));   
                    }
                }
                // When the item grants no skills at all, the armor's damage-reduction row is
                // always drawn, even if every value is zero, to fill the space.
                if (potential_skills.Count == 0) {
                    resistances_drawn = true;
                }
            }

            if (selected_item.is_armor) {
                var state_rate =  features.Where(x => x.code == FeatureCode.STATE_RATE);
                var state_resist = features.Where(x => x.code == FeatureCode.STATE_RESIST);
                y = y + 13;

                setup_armor(ref y, selected_item, features, original_features, resistances_drawn, val, xx, marginIcon, 
                    value_tab_index, dx, original_item_equip, vspacing, avwidth, original_item, item_equip);
                y = y + 8;
                // True when the skills panel plus two more rows still fit. Any resistance line
                // drawn below sets it to false, and the value is passed on as show_skills_header.
                bool sufficient_height = (y + (skills.Count() + 2) * vspacing) < height;
                if (state_rate.Count() > 0) {
                    // Each rated state is its icon followed by (1 - value) * 100, rounded; a value
                    // of 0.75 shows 25%. A value of 0 shows only the icon.
                    var immune = string.Join(" ", state_rate.Select(x => {
                        string base_txt = DataBase.states[x.data_id].ToStringEx(ListDisplayMode.IconOnly);
                        if (x.value != 0) {
                            base_txt += String.Format(" {0}%", (int)Math.Round((1f-x.value)*100f));
                        }
                        return base_txt;
                    }));
                    add_child(new Control_Label(Vocab.get("item_desc.resist") + " " + immune, 0) {
                        y = y, allow_formatting = true, height = 24
                    });
                    y = y + 24;
                    sufficient_height = false;
                }
                if (state_resist.Count() > 0) {
                    // Each resisted state is written as the resist label followed by the state's
                    // colored name, all on one 24-pixel line.
                    add_child(new Control_Label(string.Join(" ", state_resist.Select(x => Vocab.get("item_desc.resist") + " " +
                        DataBase.states[x.data_id].ToStringEx(ListDisplayMode.IconColoredName))), 0) {
                        y = y, allow_formatting = true, height = 24
                    });
                    y = y + 24;
                    sufficient_height = false;
                }
                // Survival mode adds a temperature line for param 17. Several PARAM features with
                // different values show a range such as "+2/+5C°", and equal non-zero values show
                // one number. Without such features, the equipment's own param 17 is shown when it
                // is not zero. The format gives a sign for positive and negative values and plain
                // 0 for zero.
                if (GameLogic.IsSurvivalMode) {
                    var temperature_modifier = selected_item.features.Where(x => x.code == FeatureCode.PARAM && x.data_id == 17);
                    int instrinsic_temp_modif = selected_item.equip_object.@params[17];
                    if (temperature_modifier.Count() > 0) {
                        float min_val = temperature_modifier.Min(x => x.value);
                        float max_val = temperature_modifier.Max(x => x.value);
                        if (min_val == max_val) {
                            if (min_val != 0) {
                                var c1 = new Control_Item(new BaseItem() { icon_index = DataBase.system.terms.@params[17].icon_index, name =  DataBase.system.terms.@params[17].name }, String.Format("{0:+#;-#;0}C°", min_val), extra_cost_space: 32);
                                c1.y = y;
                                c1.height = 24;
                                add_child(c1);
                                y = y + 24;
                            }
                        }
                        else {
                            var c1 = new Control_Item(new BaseItem() { icon_index = DataBase.system.terms.@params[17].icon_index, name = DataBase.system.terms.@params[17].name }, String.Format("{0:+#;-#;0}/{1:+#;-#;0}C°", min_val, max_val), extra_cost_space: 32);
                            c1.y = y;
                            c1.height = 24;
                            add_child(c1);
                            y = y + 24;
                        }
                    } else {
                        //intrinsic -> calore stufa
                        if (instrinsic_temp_modif != 0) {
                            var c1 = new Control_Item(new BaseItem() { icon_index = DataBase.system.terms.@params[17].icon_index, name = DataBase.system.terms.@params[17].name },
                                String.Format("{0:+#;-#;0}C°", instrinsic_temp_modif), extra_cost_space: 32);
                            c1.y = y;
                            c1.height = 24;
                            add_child(c1);
                            y = y + 24;
                        }
                    }
                }
                // Fixed skills are listed when present; otherwise the conditional ones, each with
                // its tag icon.
                if (skills.Length != 0) {
                    setup_equip_powers(ref y, vspacing, ref skill_tab_index, skills, selected_item, sufficient_height);
                }else if (potential_skills.Count > 0) {
                    setup_equip_potential_powers(ref y, vspacing, ref skill_tab_index, potential_skills, selected_item, sufficient_height);
                }
            }
            else if (selected_item.is_weapon) {
                bool sufficient_height = (y + (skills.Count() + 2) * vspacing) < height;
                resistances_drawn = true;
                y = y + 10;
                setup_weapon(ref y, selected_item, features, val, original_item_equip, marginIcon, value_tab_index, dx,
                    original_features, vspacing, avwidth, original_item, item_equip, sufficient_height);
                y = y + 15;
                
                if (skills.Length != 0) {
                    setup_equip_powers(ref y, vspacing, ref skill_tab_index, skills, selected_item, sufficient_height);
                }
                if (potential_skills.Count > 0) {
                    setup_equip_potential_powers(ref y, vspacing, ref skill_tab_index, potential_skills, selected_item, sufficient_height);
                }
            }

            return xx;
        }

        /// <summary>
        /// Adds the armor stat panel: four rows of up to four icons. The rows are main params, a
        /// second param row with a durability slot, a third param row, and damage reduction by
        /// element 0 to 3. The panel starts 149 pixels tall and loses 32 for each row that is left
        /// out, so y moves past only what was drawn. The title sits on the panel's top border.
        /// </summary>
        private void setup_armor(ref int y, Game_BaseItem selected_item, List<BaseItem.Feature> features, List<BaseItem.Feature> original_features,
            bool resistances_drawn, int val, int xx, int marginIcon,
            int value_tab_index, int dx, EquipItem original_equip, int vspacing, int avwidth, Game_BaseItem original_item, EquipItem equip) {
            int hh = 4;
            const int icon_w = 24, icon_h = 24;
            var panel_stat = new Control_Panel(null, new Rect(
                hh, y, width - (2 * hh), icon_w * 4 + 53));
            add_child(panel_stat);

            
            var prmtl = Vocab.get("Stats") + ":";
            var txp = window.measure_text_ex(prmtl, 20);
            var title_size = Math.Min(panel_stat.width - 24, txp.max_x + 8);
            var title_x = panel_stat.x + ((panel_stat.width - title_size) / 2);
            Control_Label r = new Control_Label(prmtl) {
                x = title_x, y = panel_stat.y - (line_height / 2), width = title_size, height = line_height, font_size = 20
            };
            // For crafted items with a main variable ingredient found in all_items, the first TAG
            // feature among 26, 27, 58 and 56 picks an icon that is drawn on both sides of the
            // title.
            if (!selected_item.is_nil) {
                if (selected_item?.crafted_properties != null) {
                    var variable_ingredients = selected_item?.crafted_properties.variable_ingredients;
                    if (variable_ingredients != null && variable_ingredients.Length > 0) {

                        Item main_item = null;
                        int main_ingredient_id = variable_ingredients.FirstOrDefault();
                        if (main_ingredient_id > 0 && DataBase.all_items.TryGetValue(main_ingredient_id, out main_item) && main_item != null) {

                            var elem = selected_item.features.ToArray().Where(x => x.code == FeatureCode.TAG && 
                                (x.data_id == 26 || x.data_id == 27 || x.data_id == 58 || x.data_id == 56)).FirstOrDefault();
                            if (elem != null) {
                                int icon_indx = 0;
                                switch (elem.data_id) {
                                    case 58:
                                        icon_indx = 1008; //SHIELD
                                        break;
                                    case 26:
                                        icon_indx = 1009; //ARMOR
                                        break;
                                    case 27:
                                        icon_indx = 1010; //HELMET
                                        break;
                                    case 56:
                                        icon_indx = 1011; //BOOTS
                                        break;
                                }
                                this.add_child(new Control_IconValue(icon_indx, "",
                                enabled: true, use_default_control_position: true) {
                                    y = r.y, height = line_height, width = icon_w, x = r.x - icon_w
                                });
                                this.add_child(new Control_IconValue(icon_indx, "",
                                enabled: true, use_default_control_position: true) {
                                    y = r.y, height = line_height, width = icon_w, x = r.x + r.width
                                });
                            }
                        }
                    }
                }
                
            }
            add_child(r);

            int marginV = 7;
            // Four icons and five gaps share the panel width, less 12 pixels.
            int hspacing = (panel_stat.width - 12 - (icon_w * 4)) / 5;
            const int row_step = 10 + icon_w;

            int[] dex_str_proper_order;
            int[] proper_params;
            int[] proper_icon;
            int[] indexees = { 0, 1, 2, 3 };
            // Classic mode uses a different param set. -1 marks the durability slot, -2 an empty
            // slot, and in the third row -1 is also an empty slot.
            if (GameLogic.IsClassicMode) {
                dex_str_proper_order = new int[] { 0, 2, 1, 7 };
                proper_params = new int[] { -1, 6, 5, -2 };
                indexees = new int[] { 0, 1, 2, 3 };
                proper_icon = new int[] { 4, 11, -1, 12 };
            }
            else {
                dex_str_proper_order = new int[] { 0, 1, 6, 9 };
                proper_params = new int[] { -1, 2, 7, 10 };
                indexees = new int[] { 0, 1, 2, 3 };
                proper_icon = new int[] { 4, 11, 5, 12 };
            }

            // The first DAMAGE_REDUCTION feature for each index 0 to 3, cast to int, or 0 when
            // there is none. The comparison item goes through the same lookup so the values can be
            // compared.
            int[] resist_el_0 = indexees.Select(el_id => features.FirstOrDefault(f => f.code == FeatureCode.DAMAGE_REDUCTION && f.data_id == el_id)?.value ?? 0).Select(fl => (int)fl).ToArray();
            int[] resist_el_0_orig = indexees.Select(el_id => original_features.FirstOrDefault(f => f.code == FeatureCode.DAMAGE_REDUCTION && f.data_id == el_id)?.value ?? 0).Select(fl => (int)fl).ToArray();
            bool sufficient_lines = false;
            var armor = (Armor)selected_item.@object;
            // The third row is kept only when at least one of its params is not zero on this
            // armor.
            foreach (int mult_one in proper_icon) {
                if (mult_one >= 0) {
                    if(armor.@params[mult_one] != 0) {
                        sufficient_lines = true;
                    }
                }
            }
            if (!sufficient_lines) {
                panel_stat.height -= icon_w + 8;
            }

            // A non-zero reduction for any element forces the reduction row, even when the caller
            // passed false.
            foreach (var i_resist in indexees) {
                if (resist_el_0[i_resist] != 0) {
                    resistances_drawn = true;
                }
            }
            if (!resistances_drawn) {
                panel_stat.height -= icon_w + 8;
            }

            xx = hspacing;

            foreach (var item in dex_str_proper_order) {
                if (item >= 0) {
                    val = armor.@params[item];
                    var show_bonus = val != 0;
                    // In classic mode param 6 is shown with the icon and term of param 23, while
                    // its value and comparison still come from index 6.
                    if (item == 6 && GameLogic.IsClassicMode) {
                        value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                        this.positive_param_up_down(val, original_equip.@params[item]),
                        DataBase.system.terms.@params[23].icon_index, DataBase.system.terms.@params[23], show_bonus);
                    }
                    else {
                        value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                            this.positive_param_up_down(val, original_equip.@params[item]),
                            DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item], show_bonus);
                    }
                    
                }
                // xx advances for every slot, including negative ones, so columns stay aligned
                // from row to row.
                xx += icon_w + hspacing;

            }
            marginV += row_step;
            xx = hspacing;
            foreach (var item in proper_params) {
                if (item >= 0) {
                    val = armor.@params[item];
                    bool show_bonus = val != 0;
                    value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                        this.positive_param_up_down(val, original_equip.@params[item]), DataBase.system.terms.@params[item].icon_index,
                        DataBase.system.terms.@params[item], show_bonus);
                }
                else if (item == -1 && !GameLogic.IsUnbreakableMode) {
                    if (this.show_current_durability && selected_item.durability < equip.max_durability) {
                        value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                            ((int)selected_item.durability).ToString(), DataBase.system.terms.xparams[10].icon_index,
                            DataBase.system.terms.xparams[10], true);
                    }
                    else {
                        value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                            positive_param_up_down(equip.max_durability, original_equip.max_durability) ?? "", DataBase.system.terms.xparams[10].icon_index,
                            DataBase.system.terms.xparams[10], true);
                    }
                }
                xx += icon_w + hspacing;
            }
            marginV += row_step;
            xx = hspacing;
            if (sufficient_lines) {
                foreach (var item in proper_icon) {
                    if (item >= 0) {
                        val = armor.@params[item];
                        bool show_bonus = val != 0;
                        value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                            this.positive_param_up_down(val, original_equip.@params[item]), DataBase.system.terms.@params[item].icon_index,
                            DataBase.system.terms.@params[item], show_bonus);
                    }
                    xx += icon_w + hspacing;
                }
                marginV += row_step;
                xx = hspacing;

            }

            if (resistances_drawn) {
                foreach (var item in indexees) {
                    val = resist_el_0[item];
                    bool show_bonus = val != 0;
                    value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                        this.positive_param_up_down(resist_el_0[item], resist_el_0_orig[item]), 80 + item,
                        DataBase.system.terms.@params[18 + item], show_bonus);
                    xx += icon_w + hspacing;
                }
            }

            y = y + panel_stat.height;

        }

        /// <summary>
        /// Adds the weapon stat panel: two rows, 83 pixels tall. The first row has attack (with the
        /// element icon), attack state, hit rate, crit and evasion. The second has damage and magic
        /// params plus durability. show_skills_header is set to false when an attack state is
        /// shown.
        /// </summary>
        private void setup_weapon(ref int y, Game_BaseItem selected_item, List<BaseItem.Feature> features, int val, 
            EquipItem original_equip, int marginIcon, int value_tab_index, int dx, List<BaseItem.Feature> original_features,
            int vspacing, int avwidth, Game_BaseItem original_item, EquipItem equip, bool show_skills_header) {
            int hh = 4;
            //-----------------------------------------------------------------PANEL
            const int icon_w = 24, icon_h = 24;
            var panel_stat = new Control_Panel(null, new Rect(
                hh, y + hh, width - (2 * hh), icon_h * 2 + 30 + 5));
            panel_stat.tab_index = 10;
            add_child(panel_stat);
            int hspacing = (panel_stat.width - icon_w * 5) / 6;
            int xx = hspacing - 5;
            int marginV = 6;

            var prmtl = Vocab.get("Stats") + ":";
            var txp = window.measure_text_ex(prmtl, 20);
            var title_size = Math.Min(panel_stat.width - 24, txp.max_x + 8);
            var title_x = panel_stat.x + ((panel_stat.width - title_size) / 2);
            Control_Label r = new Control_Label(prmtl) {
                x = title_x, y = panel_stat.y - (line_height / 2), width = title_size, height = line_height, font_size = 20
            };
            if (!selected_item.is_nil) {
                if (selected_item?.crafted_properties != null) {
                    var variable_ingredients = selected_item?.crafted_properties.variable_ingredients;
                    if (variable_ingredients != null && variable_ingredients.Length > 0) {

                        Item main_item = null;
                        int main_ingredient_id = variable_ingredients.FirstOrDefault();
                        if (main_ingredient_id > 0 && DataBase.all_items.TryGetValue(main_ingredient_id, out main_item) && main_item != null) {

                            var elem = selected_item.features.ToArray().Where(x => x.code == FeatureCode.TAG &&
                                (x.data_id == 26 || x.data_id == 27 || x.data_id == 58 || x.data_id == 56)).FirstOrDefault();
                            if (elem != null) {
                                int icon_indx = 0;
                                switch (elem.data_id) {
                                    case 58:
                                        icon_indx = 1008; //SHIELD
                                        break;
                                    case 26:
                                        icon_indx = 1009; //ARMOR
                                        break;
                                    case 27:
                                        icon_indx = 1010; //HELMET
                                        break;
                                    case 56:
                                        icon_indx = 1011; //BOOTS
                                        break;
                                }
                                this.add_child(new Control_IconValue(icon_indx, "",
                                enabled: true, use_default_control_position: true) {
                                    y = r.y, height = line_height, width = icon_w, x = r.x - icon_w
                                });
                                this.add_child(new Control_IconValue(icon_indx, "",
                                enabled: true, use_default_control_position: true) {
                                    y = r.y, height = line_height, width = icon_w, x = r.x + r.width
                                });
                            }
                        }
                    }
                }

            }
            add_child(r);
            var weapon = (Weapon)selected_item.@object;
            int first_value_tab_index = 0;
            // The attack icon uses the element of the first ATK_ELEMENT feature, or element 0 when
            // there is none.
            var the_el = features.FirstOrDefault(x => x.code == FeatureCode.ATK_ELEMENT);
            if (the_el != null) {
                first_value_tab_index = features.FirstOrDefault(x => x.code == FeatureCode.ATK_ELEMENT).data_id;
            }
            
            
            // The same base damage is added to both values, so the difference and its color depend
            // only on the weapon params; for example param 10 with a base of 5 shows 15.
            val = weapon.@params[3] + Game_Actor.base_actor_damage_ui;//attack
            int val_orig = original_equip.@params[3] + Game_Actor.base_actor_damage_ui;//attack
            value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                this.positive_param_up_down(val, val_orig), DataBase.system.terms.elements[first_value_tab_index].icon_index,
                DataBase.system.terms.elements[first_value_tab_index], val != 0);
            xx += icon_w + hspacing;



            var atk_st = features.Where(x => x.code == FeatureCode.ATK_STATE);
            if (atk_st.Count() > 0) {

                int icon_ind = atk_st.Select(x => DataBase.states[x.data_id].icon_index).FirstOrDefault();
                // Only the first attack state is shown, with 0.0001 added before truncating to a
                // whole percent.
                int valuee = (int)atk_st.Select(x => (x.value + 1E-04f) * 100f).FirstOrDefault();

                value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                    $"{valuee}%", icon_ind, atk_st.Select(x => DataBase.states[x.data_id]).FirstOrDefault(),
                    val > 0);
                show_skills_header = false;//icons in besides the desc panel
                
            }
            xx += icon_w + hspacing;
            // The hit rate is the first XPARAM 2 feature times 100, truncated, or 0 when there is
            // none.
            val = (int)((features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 2)?.value ?? 0f) * 100f);//hit rate
            int val_orig2 = (int)((original_features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 2)?.value ?? 0f) * 100f);
            value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                    this.positive_param_up_down(val, val_orig2, "{0}%"), DataBase.system.terms.xparams[2].icon_index,
                    DataBase.system.terms.xparams[2], val > 0);
            xx += icon_w + hspacing;
            var cr = features.FirstOrDefault(x => x.code == FeatureCode.PARAM && x.data_id == 8);//crit
            // Crit is the weapon's param 8 plus the value of its first PARAM 8 feature, shown with
            // a leading plus sign.
            val = weapon.@params[8] + (int)(cr?.value ?? 0f);
            var cr2 = original_features.FirstOrDefault(x => x.code == FeatureCode.PARAM && x.data_id == 8);
            int val_orig3 = original_equip.@params[8] + (int)(cr2?.value ?? 0f);
            value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                    this.positive_param_up_down(val, val_orig3, "+{0}"),
                    DataBase.system.terms.@params[8].icon_index, DataBase.system.terms.@params[8], val != 0);
            xx += icon_w + hspacing;
            // Evasion is rounded after adding 0.00001 and shown with its sign, such as +5% or -3%.
            // When both values are 0, the helper returns "-" instead.
            val = (int)Math.Round(((features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 0)?.value ?? 0f) + 1E-05f) * 100f);//evasion
            val_orig = (int)Math.Round(((original_features.FirstOrDefault(x => x.code == FeatureCode.XPARAM && x.data_id == 0)?.value ?? 0f) + 1E-05f) * 100f);
            value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx, this.positive_param_up_down(val, val_orig, "{0:+0;-#}%"),
                DataBase.system.terms.xparams[0].icon_index, DataBase.system.terms.xparams[0], val > 0);//evasion
            marginV += icon_h + 10;

            xx = hspacing - 5;

            int[] index_to_show;
            if (GameLogic.IsClassicMode) {
                // Classic mode shows params 4, 5 and 12 and leaves the third slot empty; other
                // modes show 4, 11, 5 and 12.
                index_to_show = new int[] { 4, 5, -2, 12 };
            } else {
                index_to_show = new int[] { 4,11, 5, 12};
            }
            
            foreach (var item in index_to_show) {
                if (item >= 0) {
                    val = weapon.@params[item];
                    val_orig = original_equip.@params[item];
                    string prm;
                    // Params 4 and 5 are colored higher-is-better, the others lower-is-better.
                    // Zero shows as 0 without a sign.
                    if (item == 4 || item == 5) {
                        prm = this.positive_param_up_down(val, val_orig, "{0:+#;-#;0}");
                    }
                    else {
                        prm = this.negative_param_up_down(val, val_orig, "{0:+#;-#;0}");
                    }
                    value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx, prm,
                        DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item], val != 0);
                }
                xx += icon_w + hspacing;
            }

            if (!GameLogic.IsUnbreakableMode) {
                if (this.show_current_durability && selected_item.durability < equip.max_durability) {
                value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx, ((int)selected_item.durability).ToString(),
                        DataBase.system.terms.xparams[10].icon_index, DataBase.system.terms.xparams[10], true);
                }
                else {
                value_tab_index = create_control(marginV, icon_w + marginIcon, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                    positive_param_up_down(equip.max_durability, original_equip.max_durability) ?? "", DataBase.system.terms.xparams[10].icon_index,
                    DataBase.system.terms.xparams[10], true);
                }
            }
            y = y + panel_stat.height;
        }

        /// <summary>
        /// Builds the top panel shared by all equipment. The name is centred above the border and
        /// capped by main_label_width. Matching tag icons sit in both upper corners, with the
        /// description between them and the recipe below. The four attributes run right to left
        /// along the bottom, followed by the icons of the party members who can equip the item. y
        /// is then moved past the panel.
        /// </summary>
        private void setup_firstpart(ref int y, Game_BaseItem selected_item, Game_BaseItem original_item, int vspacing, int value_tab_index, int xx, int avwidth,
            int val, int marginIcon, EquipItem equip, EquipItem original_equip, BaseItem baseItem, int amount) {
            int hh = 4;



            //-----------------------------------------------------------------PANEL

            bool hide_if_short_window = equip is Armor && window.height < 320;
            const int icon_w = 24, icon_h = 24;
            const int icon_margin = 5;
            // The panel height is one icon, lx and one text line, plus 48 pixels, or 12 when
            // shortened.
            var panel_stat = new Control_Panel(null, new Rect(
                hh, y, width - (2 * hh), icon_h + lx + line_height + (hide_if_short_window ? 12 : 48)));

            add_child(panel_stat);
            var txp = window.measure_text_ex(baseItem.gameplay_name);
            var title_size = Math.Min(panel_stat.width - 12, txp.max_x + 8);
            if (main_label_width != 0) {
                title_size = Math.Min(main_label_width, title_size);
            }
            
            var title_x = panel_stat.x + ((panel_stat.width - title_size) / 2);
            if (amount <= 1) {
                this.add_child(new Control_Label(baseItem.gameplay_name) { y = 0, height = line_height, width = title_size, x = title_x });
            }
            else {
                this.add_child(new Control_Label(string.Format("{0} x{1}",baseItem.gameplay_name, amount)) { 
                    y = 0, height = line_height, width = title_size });
            }
            int marginV = 10;
            int x_rune_icon_max = equip.features.Count(x=> x.code == FeatureCode.SKILL_ADD);
            int rune_attra_ico_width = 0;
            var matching_tags = equip.matching_tags(tags_to_show_in_description);
            if (matching_tags != null && matching_tags.Count > 0) {
                // The left icon ends at x 28 (4 + 24); the right one is placed at width - 28, so
                // both sides are equal, and the description is inset by 28 on each side.
                var cc1 = new Control_IconValue(DataBase.system.terms.it_tags[matching_tags.FirstOrDefault()].icon_index) { x = 4, y = 12, width = icon_w, height = icon_h };
                panel_stat.add_child(cc1);
                rune_attra_ico_width = cc1.right;
                var cc2 = new Control_IconValue(DataBase.system.terms.it_tags[matching_tags.FirstOrDefault()].icon_index) { x = panel_stat.width - rune_attra_ico_width, y = 12, width = icon_w, height = icon_h };
                panel_stat.add_child(cc2);
            }
            // A single 18-pixel scrolling line in a 16-point font. marginV then moves down by 32,
            // the label height plus 14.
            if (show_recipe || hide_if_short_window) {
                var description_text = CompiledRegexGame.convert_escape_characters_game(selected_item.@object.description.localization, window.player_index, this.reference_map_event_id);
                var label = new Control_Label(description_text) {
                    x = rune_attra_ico_width, width = panel_stat.width - (2 * rune_attra_ico_width), y = marginV, height = 18, font_size = 16,
                    scroll_text = true, allow_formatting = true
                };
                panel_stat.add_child(label);
                marginV += label.height + 14;
            }else {
                // Wrapped description whose first row fits between the corner icons while later
                // rows use the full inner width. The value returned by write_on_more_lines is
                // added to marginV.
                int width_avalilable = panel_stat.width_with_spacing - (2 * rune_attra_ico_width);
                marginV += write_on_more_lines(rune_attra_ico_width, marginV, selected_item.@object.description.localization,
                    width_avalilable, panel_stat.width_with_spacing, 1, space_under: 6, space_init: 0, fixed_font_size: -1, panel: panel_stat);
            }
            if (show_recipe) {
                setup_recipe(ref marginV, selected_item.@object, icon_w, panel_stat);
            }

            // The attribute row is anchored to the panel's bottom edge, whatever height the
            // description and recipe took, starting at the right edge.
            marginV = panel_stat.height - icon_h - icon_margin * 2;
            xx = panel_stat.width - icon_margin - icon_w;
            int[] mult_1_only = { 16, 15, 14, 13 };
            foreach (var item in mult_1_only) {
                val = equip.@params[item];
                string prm;
                // With comparison on, attributes use lower-is-better coloring. With it off, zero
                // shows as "-" and other values as plain numbers.
                if (show_param_updown) {
                    prm = this.negative_param_up_down(val, original_equip.@params[item]);
                }else if (val == 0) {
                    prm = "-";
                }else {
                    prm = val.ToString();
                }
                
                value_tab_index = create_control(marginV, icon_w + icon_margin, icon_h + marginIcon, value_tab_index, panel_stat, xx,
                    prm, DataBase.system.terms.@params[item].icon_index, DataBase.system.terms.@params[item], val != 0, null, false);
                xx -= icon_w + icon_margin;
            }
            // The equipper icons continue leftwards from where the attributes stopped, raised by a
            // quarter of an icon.
            setup_equippers_icons(selected_item, marginV - icon_w / 6, vspacing, panel_stat, xx);

            y = y + panel_stat.height;


        }

        /// <summary>
        /// Adds a skills panel for skills that only come from conditional ingredients. Each row
        /// shows the skill with its label tag's icon, and the title is always drawn. The panel is
        /// at most three row steps tall and is limited to the space left below y.
        /// </summary>
        private void setup_equip_potential_powers(ref int y, int vspacing, ref int skill_tab_index, List<Tuple<int, Skill>> skills, 
            Game_BaseItem selected_item, bool show_skills_header) {
            if (skills.Count == 0) {
                return;
            }
            int hh = 4;
            //-----------------------------------------------------------------PANEL
            int h = Math.Min(3 * vspacing, height_with_spacing - y + 4);
            var panel_skills = new Control_Panel(null, new Rect(
                hh, y + hh, width - (2 * hh), h));
            panel_skills.tab_index = 0;
            add_child(panel_skills);
            int module_h = panel_skills.height;

            Weapon weaponSpecific = null;
            if (selected_item.is_weapon) {
                weaponSpecific = selected_item.@object as Weapon;
            }
            var skill_children = new List<Control_Item>();
            int i = 0;

            //calc max height
            int child_height = Math.Min(24, module_h / skills.Count());
            // The leftover height is divided by at least 3, so a few skills are not spread out too
            // far.
            int v_spacing_new = (module_h - (child_height * skills.Count())) / Math.Max(3, skills.Count());
            // It drops skills from the end, keeping at least one, until each row is at least 20 px tall. Example:
            // module_h 72 with 4 skills gives 18 px, so one skill is removed, and 3 skills give
            // min(24, 24) = 24. An empty list here would divide by zero.
            while (child_height < 20 && skills.Count > 1) {
                skills.RemoveAt(skills.Count - 1);
                child_height = Math.Min(24, module_h / skills.Count());
                v_spacing_new = (module_h - (child_height * skills.Count())) / Math.Max(3, skills.Count());
            };
            // When the spacing is at least 3, the rows shift down 6 pixels. When it is more than
            // 6, the second row shifts 2 and later rows 0. For example, a 72-pixel panel with 2
            // skills gives 24-pixel rows with spacing 8, placed at 6 and 34.
            int memory = 0;
            if (v_spacing_new >= 3) {
                memory = 6;
            }

            foreach (var skill in skills) {
                if (v_spacing_new > 6) {
                    if (i == 1) {
                        memory = 2;
                    }
                    else if (i == 2) {
                        memory = 0;
                    }
                }
                var element_panel = new Control_Item(skill.Item2, DataBase.system.terms.it_tags[skill.Item1].icon_index, 20) {
                    y = i * (child_height + v_spacing_new) + memory,
                    selectable = true,
                    height = child_height,
                };
                element_panel.selected_changed += on_control_selected;
                element_panel.clicked_handler += on_control_clicked;
                element_panel.tag = skill.Item2;
                element_panel.tab_index = skill_tab_index;
                element_panel.fixed_height = true;
                ++skill_tab_index;

                panel_skills.add_child(element_panel);
                skill_children.Add(element_panel);
                i += 1;
            }
            string prmtl = (string)DataBase.system.terms.commands[5].name + ":";
            var txp = window.measure_text_ex(prmtl, 20);
            var title_size = Math.Min(panel_skills.width - 24, txp.max_x + 8);
            var title_x = panel_skills.x + ((panel_skills.width - title_size) / 2);
            int title_font_size = 16;
            if (v_spacing_new >= 3) {
                title_font_size = 20;
            }

            Control_Label r = new Control_Label(prmtl) {
                x = title_x, y = panel_skills.y - (line_height / 2), width = title_size, height = title_font_size + 1, font_size = title_font_size
            };
            add_child(r);
        }

        /// <summary>
        /// Same layout as the conditional skills panel, but with no trimming, spacing always
        /// divided by 3, weapon details passed to each row and the title only when
        /// show_skills_header is true. For example, a 60-pixel panel with 5 skills gives 12-pixel
        /// rows with no spacing.
        /// </summary>
        private void setup_equip_powers(ref int y, int vspacing, ref int skill_tab_index, Skill[] skills, 
            Game_BaseItem selected_item, bool show_skills_header) {
            if (skills.Length == 0) {
                return;
            }
            int hh = 4;
            //-----------------------------------------------------------------PANEL
            int h = Math.Min(3 * vspacing, height_with_spacing - y + 4);
            var panel_skills = new Control_Panel(null, new Rect(
                hh, y + hh, width - (2 * hh), h));
            panel_skills.tab_index = 0;
            add_child(panel_skills);
            int module_h = panel_skills.height;

            Weapon weaponSpecific = null;
            if (selected_item.is_weapon) {
                weaponSpecific = selected_item.@object as Weapon;
            }
            var skill_children = new List<Control_Item>();
            int i = 0;

            //calc max height
            int child_height = Math.Min(24, module_h / skills.Length);
            int v_spacing_new = (module_h - (child_height * skills.Length)) / 3;
            int memory = 0;
            if (v_spacing_new >= 3) {
                memory = 6;
            }
            foreach (var skill in skills) {
                if (v_spacing_new > 6) {
                    if (i == 1) {
                        memory = 2;
                    }else if(i == 2) {
                        memory = 0;
                    }
                }
                var element_panel = new Control_Item(skill, weaponSpecific, 20) {
                    y = i * (child_height +  v_spacing_new) + memory,
                    selectable = true,
                    height = child_height,
                };
                element_panel.selected_changed += on_control_selected;
                element_panel.clicked_handler += on_control_clicked;
                element_panel.tag = skill;
                element_panel.tab_index = skill_tab_index;
                element_panel.fixed_height = true;
                ++skill_tab_index;

                panel_skills.add_child(element_panel);
                skill_children.Add(element_panel);
                i += 1;
            }
            if (show_skills_header) {
                string prmtl = (string)DataBase.system.terms.commands[5].name + ":";
                var txp = window.measure_text_ex(prmtl, 20);
                var title_size = Math.Min(panel_skills.width - 24, txp.max_x + 8);
                var title_x = panel_skills.x + ((panel_skills.width - title_size) / 2);
                int title_font_size = 16;
                if (v_spacing_new >= 3) {
                    title_font_size = 20;
                }
                 
                Control_Label r = new Control_Label(prmtl) { 
                    x = title_x, y = panel_skills.y - (line_height / 2), width = title_size, height = title_font_size + 1, font_size = title_font_size 
                };
                add_child(r);
            }

        }
        
        /// <summary>
        /// Draws the icon of each party member able to equip the item, right to left from xx, going
        /// through the party in reverse order. Icons are 24 pixels wide and overlap more when they
        /// would run past the left edge. When no member can equip it, a single icon 701 is drawn
        /// instead.
        /// </summary>
        private void setup_equippers_icons(Game_BaseItem selected_item, int y, int vspacing, Control_Panel panel, int xx) {
            Game_Battler[] actors_buono = GameLogic.players[window.player_index].party.members.Reverse()
            .Where(actor => actor != null && actor.equippable(selected_item)).ToArray();
            const int w = 24;
            int a_number = 0;

            int first_xx = xx;
            // With xx 100 and 6 members, decr_max = 100 - 19 * 6 = -14. Since that is below -3,
            // a_number = ceil(14 / 5) = 3, so the icons step 21 pixels apart instead of 24.
            int decr_max = xx - (w - 5) * actors_buono.Length;//- w per ogni attore disposto - 5 per marginicone
            if (decr_max < -3) {
                a_number = (int)Math.Ceiling((float)Math.Abs(decr_max) / (float)(actors_buono.Length - 1));
            }
            foreach (var actor in actors_buono) {
                panel.add_child(new Control_IconValue(actor.actor.icon_index,
                    enabled: true, use_default_control_position: false) {
                    x = first_xx, y = y + vspacing / 6, width = w, height = w, overlapping = true
                });
                first_xx -= w - a_number;
            }
            if (actors_buono.Length == 0) {
                panel.add_child(new Control_IconValue(701,
                    enabled: true, use_default_control_position: false) {
                    x = first_xx, y = y + vspacing / 6, width = w, height = w, overlapping = true
                });
            }
        }

        /// <summary>
        /// Adds one ingredient icon at xx and moves xx right by 28. Items and item tags show their
        /// count, doubled when double_ingredients is set. Event tags show no count. Weapon, armor,
        /// talent and any other kind return before drawing and leave xx unchanged. The icon's tag
        /// holds the item or term, so selecting it can open its description.
        /// </summary>
        private void addIngredientControl(int y, int IconValueW, ref int xx,
            RecipeIngredient arr, Control_Panel panel, bool double_ingredients,
            int first_last = -1, bool fixed_color = false,
            bool selectable_control = true) {
            string val;
            int ci = 0;
            // With fixed_color the color stays 0, which also turns off the border, so the icon is
            // shown without checking what the party holds.
            if (!fixed_color) {
                ci = get_child_font_color(arr);
            }
            Rect dest_rect_cursor = new Rect(xx, y - 6, IconValueW, IconValueW);

            // The first ingredient's cursor area starts at x 0, over the label; an area marked
            // last runs to the window's right edge; the others are the icon's square.
            if (first_last == 0) {
                dest_rect_cursor = new Rect(0, y - 6, IconValueW + xx, IconValueW);
            }
            else if (first_last == 1) {
                dest_rect_cursor = new Rect(xx, y - 6, IconValueW + window.width - xx, IconValueW);
            }
            Control_IconValue icon_ingr = null;
            switch (arr.type) {
                case IngredientType.Item:
                    val = (arr.count * (double_ingredients ? 2 : 1)).ToString();
                    icon_ingr = new Control_IconValue(DataBase.get_item(arr.id), val, true, true, ci) {
                        show_border = ci != 0,
                        tag = DataBase.get_item(arr.id)
                    };
                    break;
                case IngredientType.ItemTag:
                    val = (arr.count * (double_ingredients ? 2 : 1)).ToString();
                    icon_ingr = new Control_IconValue(DataBase.system.terms.it_tags[arr.id].icon_index, val, true, true, ci) {
                        show_border = ci != 0,
                        tag = DataBase.system.terms.it_tags[arr.id]
                    };
                    break;
                case IngredientType.EventTag:
                    icon_ingr = new Control_IconValue(DataBase.system.terms.event_tiles_tags[arr.id].icon_index, "", true, true, ci) {
                        tag = DataBase.system.terms.event_tiles_tags[arr.id]
                    };
                    break;
                case IngredientType.Weapon:
                case IngredientType.Armor:
                case IngredientType.Talent:
                    return;
                default:
                    return;
            }
            icon_ingr.x = xx;
            icon_ingr.y = y - 6;
            icon_ingr.width = IconValueW;
            icon_ingr.selectable = selectable_control;

            icon_ingr.cursor_destination_rect = dest_rect_cursor;
            icon_ingr.cursor_size_boost = 4;
            if (panel == null) {
                add_child(icon_ingr);
            }
            else {
                panel.add_child(icon_ingr);
            }


            xx = xx + 28;
        }
        

        /// <summary>
        /// Returns color 10 when the party holds fewer of the ingredient, by item id or by item
        /// tag, than the recipe needs, and 0 otherwise. Only Tool, Normal, Primary and Secondary
        /// slots are checked; workbench and other slots are never tinted.
        /// </summary>
        private int get_child_font_color(RecipeIngredient ing) {
            int font_index = 0;
            int not_enough_ingredients = 10;
            var party = GameLogic.players[window.player_index].party;
            switch (ing.slot_type) {
                
                case RecipeSlotType.Tool:
                case RecipeSlotType.Normal:
                case RecipeSlotType.Primary:
                case RecipeSlotType.Secondary:
                    if (ing.type == IngredientType.ItemTag) {
                        if (party.item_number_from_tag(ing.id) < ing.count) {
                            font_index = not_enough_ingredients;
                        }
                    }
                    else if (ing.type == IngredientType.Item) {
                        if (party.item_number_from_id(ing.id) < ing.count) {
                            font_index = not_enough_ingredients;
                        }
                    }
                    break;
                case RecipeSlotType.Recipe:
                    break;
                case RecipeSlotType.Workbench:
                    break;
                case RecipeSlotType.Yields:
                    break;
                case RecipeSlotType.Talent:
                    break;
                default:
                    break;
            }
            return font_index;
        }

        /// <summary>
        /// Features between a BEGIN_INGREDIENT_IF, REVERT_INGREDIENT or BEGIN_INGREDIENT marker
        /// and the next END_INGREDIENT are dropped, and so are the markers themselves. Brackets are
        /// not counted, so the first END_INGREDIENT closes any open block.
        /// </summary>
        private static void ExtractFeatures(Game_BaseItem selected_item, Game_BaseItem original_item, out List<BaseItem.Feature> features, out List<BaseItem.Feature> original_features) {
            bool active_bracket = false;
            features = new List<BaseItem.Feature>();
            foreach (var feat in selected_item.features) {
                switch (feat.code)
                {
                    case FeatureCode.REVERT_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT_IF:
                        active_bracket = true;
                            continue;
                    case FeatureCode.END_INGREDIENT:
                        active_bracket = false;
                            continue;
                }
                if (!active_bracket)
                    features.Add(feat);
            }

            // The comparison item is filtered the same way, so both lists can be looked up by
            // feature code on equal terms.
            original_features = new List<BaseItem.Feature>();
            active_bracket = false;
            foreach (var feat in original_item.features) {
                switch (feat.code) {
                    case FeatureCode.REVERT_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT_IF:
                        active_bracket = true;
                        continue;
                    case FeatureCode.END_INGREDIENT:
                        active_bracket = false;
                        continue;
                }
                if (!active_bracket)
                    original_features.Add(feat);
            }
            
        }
        
        /// <summary>
        /// With no alternative_name, a text message is wrapped and centred vertically: the category
        /// text passed in, or the generic no-information text. For example, height 300 with 3 rows
        /// of 24 starts at y 114. Otherwise the stored event is drawn with all of the player's
        /// crafting tags.
        /// </summary>
        private int setup_alternate_view(int y, string passed_desc_for_category = "") {
            if (alternative_name == null) {
                string passed_desc = Vocab.get("description_no_info_to_show");
                if (!string.IsNullOrEmpty(passed_desc_for_category)) {
                    passed_desc = passed_desc_for_category;
                }

                string md_desc = window.convert_escape_characters(passed_desc);
                List<string> desc_rows = window.TextWrap(md_desc, width_with_spacing - 4);
                y = Convert.ToInt32((height - desc_rows.Count * line_height) / 2);
                for (int i = 0; i < desc_rows.Count; ++i) {
                    string row = desc_rows.ElementAtOrDefault(i);
                    Control_Label element_label = null;
                    if (!string.IsNullOrEmpty(row)) {
                        var control = new Control_Label(row.Trim(' ')) { 
                            x = 0, y = y + line_height * i, height = line_height, allow_formatting = true };
                        element_label = control;
                        add_child(control);
                    }
                }
                Invalidate(false);//potrebbe avere un rect esterno alla view
            }
            else {
                y = setup_as_event(y, alternative_name, alternative_graphic, alternative_description, 
                    GameLogic.players[window.player_index].all_crafting_tags);
            }
            return y;
        }

        /// <summary>
        /// imposta l'aspetto di un evento all'interno di una viewport
        /// </summary>
        private int setup_as_event(int y, string name, Rpg.EventTemplate.Page.Graphic alternative_graphic, string 
            description, int[] crafting_tags, int amount = 1, BaseItem baseItem = null) {
            Control_Graphics control_graphics = null;
            if (amount > 1) {
                add_child(new Control_Label(string.Format("{0} x{1}", name, amount)) { x = lx, width = width, y = y, height = line_height });
            }
            else {
                add_child(new Control_Label(name) { x = lx, width = width, y = y, height = line_height });
            }
            // Windows under 320 pixels tall get a 64-pixel graphic and a 20-point starting font
            // instead of 128 and 24.
            bool reduce_gfx_size = window.height < 320;
            int size = reduce_gfx_size ? 64 : 128;
            int font_size = reduce_gfx_size ? 20 : 24;
            int previous_font_size = window.contents.font.size;
            window.contents.font.size = font_size;
            // Centred horizontally: for width 300 and size 128 the graphic starts at x 86, lx
            // below the title line.
            Microsoft.Xna.Framework.Rectangle gfx_rect = new Microsoft.Xna.Framework.Rectangle((width - size) / 2, y + line_height + lx, size, size);
            int rotate_by = 0;
            // Graphics are rotated by 6 only when the crafting tags include 114.
            if (Base.Extensions.Contains(crafting_tags, 114)) {
                rotate_by = 6;
            }
            add_child(control_graphics = new Control_Graphics(
                gfx_rect,
            alternative_graphic, rotate_by: rotate_by));
            y = control_graphics.bottom + lx;
            int tags_h = line_height + line_height / 2;

            if (!string.IsNullOrWhiteSpace(description)) {
                string md_desc = window.convert_escape_characters(description);
                List<string> desc_rows = window.TextWrap(md_desc, width_with_spacing - 4);

                int max_lines = 3;
                // Each step lowers the font by 4 and wraps again. Once the size drops below 20,
                // every further step also allows one more row. Starting at 24: 20 keeps the limit
                // at 3, and 16 raises it to 4.
                while (desc_rows.Count > max_lines) {
                    window.contents.font.size -= 4;
                    desc_rows = window.TextWrap(md_desc, width_with_spacing - 4);
                    if (window.contents.font.size < 20) {
                        max_lines += 1;
                    }
                }
                // The fitted size is kept for the labels while the window's own font goes back to
                // its earlier size.
                font_size = window.contents.font.size;
                window.contents.font.size = previous_font_size;
                int yy = control_graphics.bottom;
                if (desc_rows.Count <= 3) {
                    yy += lx;
                }
                
                // Only max_lines rows are drawn, each font_size + 2 pixels apart; any further rows
                // are not shown.
                for (int i = 0; i < max_lines; ++i) {
                    string row = desc_rows.ElementAtOrDefault(i);
                    if (!string.IsNullOrEmpty(row)) {
                        row = row.Trim(' ');
                        add_child(new Control_Label(row, 1) {
                            x = 0, y = yy + ((font_size + 2) * i), height = font_size + 2, width = width,
                            allow_formatting = true, font_size = font_size
                        });
                    }
                }
                // y moves down by at most three standard line heights, whatever font size the rows
                // ended up with.
                y += line_height * Math.Min(desc_rows.Count, 3);
            }
            else if (baseItem != null) {
                //se non ci stanno tag nel testo di descrizione stampali qua
                var tags = baseItem.features.Where(x => x.code == FeatureCode.TAG);
                // Only tags with an icon are listed, sorted by their localized name.
                string[] things_to_show = tags.Select(x => DataBase.system.terms.it_tags[x.data_id])
                    .Where(x=> x.icon_index != 0).OrderBy(x=> x.name.localization)
                    .Select(x => x.ToStringEx(false)).ToArray();
                var lines = new List<string>();
                lines.Add(null);
                lines.AddRange(things_to_show);
                // The bottom space keeps one line plus lx free, and also the tag row when crafting
                // tags will be drawn.
                int space_bottom = line_height + lx;
                if (crafting_tags != null && crafting_tags.Count() > 0) {
                    space_bottom += tags_h + lx;
                }
                draw_all_lines(y, space_bottom, null, lines);
            }
            // The tag row sits just above bottom - 25. Tags that belong to a kind/level group are
            // reduced to the highest level found for each kind. Tags outside any group are listed
            // first, in the order given.
            if (crafting_tags != null && crafting_tags.Count() > 0) {
                int eff_y = bottom - 25;
                y = eff_y - 2 * lx - tags_h;
                var panel_item3 = new Control_Panel(null, new Rect(lx, y, width - 2 * lx, tags_h));
                add_child(panel_item3);
                List<int> crafting_tag_to_show = new List<int>();
                int[] max_split_levels = new int[DataCache.crafting_tag_kinds_and_levels.Length];
                int[] max_tag = new int[DataCache.crafting_tag_kinds_and_levels.Length];
                // -1 marks a kind that none of the given tags belongs to.
                for (int i = 0; i < max_tag.Length; ++i) {
                    max_tag[i] = -1;
                }
                int[] buff_split_level = new int[DataCache.crafting_tag_kinds_and_levels.Length];
                foreach (int id_tag in crafting_tags) {
                    System.Tuple<int, int> kind_level;
                    if (!DataCache.crafting_tag_id_to_kind_and_level.TryGetValue(id_tag, out kind_level)) {
                        crafting_tag_to_show.Add(id_tag);
                        continue;
                    }
                    // The strict comparison keeps the first tag met when two share the highest
                    // level of a kind.
                    if (max_split_levels[kind_level.Item1] < kind_level.Item2) {
                        max_split_levels[kind_level.Item1] = kind_level.Item2;
                        max_tag[kind_level.Item1] = id_tag;
                    }
                }
                for (int i = 0; i < max_tag.Length; ++i) {
                    int prt = max_tag[i];
                    if (prt >= 0) {
                        crafting_tag_to_show.Add(prt);
                    }
                }
                var term_tags = crafting_tag_to_show.Select(x => DataBase.system.terms.event_tiles_tags[x]).ToArray();
                // Each tag gets up to 36 pixels. For 3 tags in a wide panel the row is 108 wide
                // and icons are (108 - 72 - 12) / 2 + 24 = 36 apart. In a 280-pixel panel the row
                // starts at (280 - 108) / 2 + 6 = 92.
                int max_child_width = Math.Min(panel_item3.width, term_tags.Length * 36);
                int Hspacing = 0;
                if (term_tags.Length > 1) {
                    Hspacing = (max_child_width - term_tags.Length * 24 - 12) / (term_tags.Length - 1) + 24;
                }
                int xtra = (panel_item3.width - max_child_width) / 2 + 6;
                foreach (var item in term_tags) {
                    Control_IconValue tag_icon_control = new Control_IconValue(item.icon_index, enabled: true, use_default_control_position: false) { x = xtra, y = lx, width = 24, height = line_height };
                    panel_item3.add_child(tag_icon_control);
                    xtra += Hspacing;
                }
            }
            return y;
        }

        private Tuple<int, int> traduci_indx(int i) {
            if (i == 0) {
                return new Tuple<int, int>(DataBase.system.terms.event_tiles_tags[0].icon_index, 0);
            }
            if (i == 1) {
                return new Tuple<int, int>(DataBase.system.terms.event_tiles_tags[1].icon_index, 1);
            }
            if (i == 2) {
                return new Tuple<int, int>(DataBase.system.terms.event_tiles_tags[6].icon_index, 6);
            }
            if (i == 3) {
                return new Tuple<int, int>(DataBase.system.terms.event_tiles_tags[7].icon_index, 7);
            }
            return null;
        }
        
        /// <summary>
        /// For stats where lower is better: zero shows "-", an increase over old_value gets the
        /// negative color and a decrease the positive color. For example, 5 against 3 gives
        /// "\C[2]5\RC", while equal values are plain text.
        /// </summary>
        private string negative_param_up_down(int value, int old_value, string format = "{0}") {
            if (value == 0) {
                return "-";
            }
            int dif = value - old_value;
            int color = 0;
            //Par_maggiore_negativo --> rosso
            if (dif > 0) {
                color = negative_color;
            }else if (dif < 0) {
                color = positive_color;
            }
            if (color != 0) {
                return string.Format(@"\C[{0}]{1}\RC", color, string.Format(format, value));
            }
            return string.Format(format, value);
        }
        
        /// <summary>
        /// For stats where higher is better: "-" only when both values are zero, an increase gets
        /// the positive color and a decrease the negative color. For example, 0 against 4 gives
        /// "\C[2]0\RC".
        /// </summary>
        private string positive_param_up_down(int value, int old_value, string format = "{0}") {
            if (value == 0 && old_value == 0) {
                return "-";
            }
            int dif = value - old_value;
            int color = 0;
            if (dif > 0) {
                color = positive_color;
            }else if(dif < 0) {
                color = negative_color;
            }
            if (color != 0) {
                return string.Format(@"\C[{0}]{1}\RC", color, string.Format(format, value));
            }
            return string.Format(format, value);
        }
    }
}
