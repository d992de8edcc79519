/*
 * Builds a one-column pop-up menu of inventory actions for a selected item, actor slot or menu
 * tile, and decides which actions it offers. The static create_options_list_for_item method
 * chooses an ordered list of Inventory_Command values from the table type, the actor, the item,
 * the stack count and whether a chest is near, and hands off to the shop, phone, Doompedia and
 * actor builders for their cases. The constructor pairs each chosen command with its display Term
 * from option_description in options_list. make_command_list then turns each pair into a menu row,
 * using the optional validity predicate to set whether the row is enabled. window_width and
 * draw_item read each row's ext back as an int icon index.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
    public class Window_Command_InventoryOptions : Window_Command
    {
        /// <summary>
        /// Set from versione_ridotta; when true, the constructor calls set_multiplayer_opacity
        /// before the window is initialized.
        /// </summary>
        bool ridotta;
        /// <summary>
        /// One entry per distinct command, mapped to its label Term. A command that appears twice
        /// in the constructor's list collapses into one entry, because the indexer overwrites the
        /// earlier one.
        /// </summary>
        public Dictionary<Inventory_Command, Term> options_list;
        /// <summary>
        /// The item the menu was opened for, exposed publicly so callers can read it after a choice
        /// is made.
        /// </summary>
        public Game_BaseItem activation_item;
        /// <summary>
        /// Optional filter on each command; when null, make_command_list enables every row.
        /// </summary>
        Predicate<Inventory_Command> is_command_valid;
        /// <summary>
        /// Everything make_command_list reads (options_list and the predicate) is assigned before
        /// initialize(x, y) runs at the end of the constructor.
        /// </summary>
        public Window_Command_InventoryOptions(int player_index, Viewport viewport, bool versione_ridotta, Game_BaseItem selected_item, List<Inventory_Command> commands, Predicate<Inventory_Command> is_command_valid, int x = 0, int y = 0)
        {
            MyDebug.WriteLine("Window inventory option open", MyDebug.LogFlags.General);
            this.viewport = viewport;
            this.single_touch_ok = true;
            this.is_command_valid = is_command_valid;
            this.activation_item = selected_item;
            this.player_index = player_index;
            this.ridotta = versione_ridotta;
            this.can_close_touching_outside = true;
            options_list = new Dictionary<Inventory_Command, Term>();
            foreach (Inventory_Command opt in commands)
            {
                options_list[opt] = option_description(opt);
            }
            // The reduced variant only changes opacity here; the command list itself is the same
            // either way.
            if (ridotta)
            {
                set_multiplayer_opacity();
            }
            initialize(x, y);
        }
        /// <summary>
        /// Forces a single vertical column, so each command takes its own row.
        /// </summary>
        override internal int col_max { get { return 1; } }
        override internal void make_command_list()
        {
            // If this runs while options_list is still unset, it returns before clearing, so any
            // rows already present are kept.
            if (options_list == null)
            {
                return;
            }
            clear_command_list();
            foreach (var opt in options_list)
            {
                // A null predicate leaves every row enabled; otherwise each command is asked
                // individually, so disabled commands still appear, drawn greyed by draw_item.
                bool enable = true;
                if (is_command_valid != null)
                {
                    enable = is_command_valid(opt.Key);
                }
                var command = opt.Value;
                // Falls back to a Term built from the enum name when a label lookup yielded null,
                // so every command still gets a visible label.
                if (command == null)
                {
                    command = new Term(opt.Key.ToString());
                }
                string cmd_name = command.name.localization;
                // The command enum name goes in as the symbol; the ext that draw_item and
                // window_width read back as an int is command.icon_index, the last argument below.
                var ext = opt.Key.ToString();
                // Decorates the label only. These seven commands get ".." appended, and
                // RemoveCharacterFromParty is wrapped in brackets; for example, a label "X"
                // becomes "[X]".
                switch (opt.Key)
                {
                    case Inventory_Command.EquipCosplay:
                    case Inventory_Command.Equip:
                    case Inventory_Command.Split:
                    case Inventory_Command.UseItem:
                    case Inventory_Command.UseItemAllParty:
                    case Inventory_Command.GiveTo:
                    case Inventory_Command.ChangePlayer:
                        cmd_name += "..";
                        break;
                    case Inventory_Command.RemoveCharacterFromParty:
                        cmd_name = string.Format("[{0}]", cmd_name);
                        break;
                }
                add_command(cmd_name, ext, enable, command.icon_index);
            }
        }
        override internal int window_width
        {
            get
            {
                // When at least one row carries a non-zero icon index, 64 is passed instead of 16
                // to width_with_measure_text. This matches draw_item, which places icons at both
                // edges of a row. The 128 argument and the padding on both sides are the same in
                // either branch.
                if (list.Any(o => (int)o.ext != 0))
                {
                    return width_with_measure_text(list.Select(x => x.name).ToList(), 64, 128) + standard_padding * 2;
                }
                else
                {
                    return width_with_measure_text(list.Select(x => x.name).ToList(), 16, 128) + standard_padding * 2;
                }
            }
        }
        public override void show()
        {
            // Moves the selection to the last row before refreshing and showing the window.
            select_last();
            refresh();
            base.show();
        }
        internal override void draw_item(int index)
        {
            // Enabled state drives the colour, so rows rejected by is_command_valid are drawn with
            // the disabled look.
            change_color(normal_color, command_enabled(index));
            var rect = item_rect_for_text(index);
            WindowCommand cmd = list[index];
            int yy = rect.y;
            // With big buttons, the text is shifted toward the row's middle. For example, an
            // item_height of 48 gives yy = rect.y + 24 - 12 = rect.y + 12.
            if (big_buttons)
            {
                yy = rect.y + item_height / 2 - 12;
            }
            draw_text_ex(rect.x, yy, cmd.name, rect.width, line_height);
            var icon_index = (int)cmd.ext;
            // An icon index of 0 means no icon. Otherwise the same icon is drawn twice, at the
            // left edge and 24 pixels in from the right edge.
            if (icon_index != 0)
            {
                draw_icon((int)cmd.ext, rect.x, yy);
                draw_icon((int)cmd.ext, rect.right - 24, yy);
            }
            // Tall rows (item_height over 32) get a one-pixel separator drawn one pixel above the
            // row, inset 4 pixels on each side. The row at top_row is skipped, so the first
            // visible row has no line above it.
            if (item_height > 32 && index != top_row)
            {
                rect.y -= 1;
                rect.height = 1;
                rect.x += 4;
                rect.width -= 8;
                Graphics.fill_rect(contents, rect, get_ui_color(2), 0);
            }
        }
        /// <summary>
        /// Early returns come in a fixed order: a bag in shop mode gives an empty list; then
        /// actors; then any shop table; then Doompedia; then a phone item. Otherwise the method
        /// handles an empty slot, or else starts from a base list of eight commands. It then prunes
        /// and inserts commands by context. Position matters: MoveToChest, when added, is kept at
        /// index 0, and the primary action (Equip, UseItem, Place, Unequip) goes right after it or
        /// first.
        /// </summary>
        public static List<Inventory_Command> create_options_list_for_item(int player_index, Game_Actor actor, Game_BaseItem item, int count, Control_ImageTable.TableType activation_control_type, bool cassa_presente, int index_equip, bool showing_detailed_stats, bool shop_mode)
        {
            if (activation_control_type == Control_ImageTable.TableType.Bags && shop_mode)
            {
                return new List<Inventory_Command>();
            }
            List<Inventory_Command> commands = new List<Inventory_Command>();

            // Both lookups index the global arrays by player_index. They run before the Actors
            // branch, even though that branch does not use them.
            Game_Party party = GameLogic.parties[player_index];
            Game_Player player = GameLogic.players[player_index];

            if (activation_control_type == Control_ImageTable.TableType.Actors)
            {
                return create_actor_options(player_index, actor, showing_detailed_stats, shop_mode);
            }
            else
            {
                if (shop_mode)
                {
                    // Inventory and Equipment tables sell; any other table in shop mode buys.
                    return create_shop_options(activation_control_type == Control_ImageTable.TableType.Inventory
                        || activation_control_type == Control_ImageTable.TableType.Equipment);
                }
                else if (activation_control_type == Control_ImageTable.TableType.Doompedia)
                {
                    return create_doompedia_options();
                }

                if (item != null)
                {
                    // Only plain items with a non-null object are tested for tag 44. A match
                    // replaces the whole menu with the phone menu.
                    if (item._class == ItemType.item)
                    {
                        if (item.@object != null)
                        {
                            var phone = item.has_tag(44);
                            if (phone)
                            {
                                return create_phone_options(player_index, actor);
                            }
                        }
                    }
                }
            }

            // An empty or nil slot offers only container-level actions. Equipment offers
            // UnequipCosplay when cosplay slot 0 is filled for index_equip 2, or cosplay slot 1 is
            // filled for index_equip 3. Inventory offers Crafting, OrderSingleBag and FillWith.
            // OtherEvent offers OrderBox and FillWith. Any other table gets an empty list.
            if (item == null || item.is_nil)
            {
                if (activation_control_type == Control_ImageTable.TableType.Equipment)
                {
                    if ((index_equip == 2 && actor.cosplay_equipment[0] != null) || (index_equip == 3 && actor.cosplay_equipment[1] != null))
                    {
                        commands.Add(Inventory_Command.UnequipCosplay);
                        return commands;
                    }
                }
                else if (activation_control_type == Control_ImageTable.TableType.Inventory)
                {
                    commands.Add(Inventory_Command.Crafting);
                    commands.Add(Inventory_Command.OrderSingleBag);
                    commands.Add(Inventory_Command.FillWith);
                    return commands;
                }
                else if (activation_control_type == Control_ImageTable.TableType.OtherEvent)
                {
                    commands.Add(Inventory_Command.OrderBox);
                    commands.Add(Inventory_Command.FillWith);
                    return commands;
                }
                return commands;
            }

            // Starting set for a real item, before any pruning. Later steps remove entries by
            // value and insert at fixed positions, so this order fixes where the surviving
            // commands end up.
            commands.AddRange(new Inventory_Command[] { Inventory_Command.Take, Inventory_Command.TakeAll, Inventory_Command.Favorite, Inventory_Command.Move, Inventory_Command.Split, Inventory_Command.Inspect, Inventory_Command.Compare, Inventory_Command.Throw });
            if (activation_control_type == Control_ImageTable.TableType.OtherEvent)
            {
                commands.Add(Inventory_Command.OrderBox);
                commands.Add(Inventory_Command.FillWith);
            }
            else if (activation_control_type == Control_ImageTable.TableType.Inventory)
            {
                commands.Add(Inventory_Command.OrderSingleBag);
                commands.Add(Inventory_Command.FillWith);
            }

            // An item with tag 20 whose id is not yet among the party's recipes puts Learn first
            // and drops the commands for taking, moving and favoriting it.
            if (item.has_tag(20))
            {
                if (!party.has_recipe_item((int)item._item_id))
                {
                    commands.Insert(0, Inventory_Command.Learn);
                    commands.Remove(Inventory_Command.TakeAll);
                    commands.Remove(Inventory_Command.Take);
                    commands.Remove(Inventory_Command.Move);
                    commands.Remove(Inventory_Command.Favorite);
                }
            }

            // A stack of one (or a count of zero or less) cannot be split.
            if (count <= 1)
            {
                commands.Remove(Inventory_Command.Split);
            }
            // With an actor, the item is already held by that actor, so Take, TakeAll and Learn
            // are removed.
            if (actor != null)
            {
                //se è valida per l'attore
                commands.Remove(Inventory_Command.TakeAll);
                commands.Remove(Inventory_Command.Take);
                commands.Remove(Inventory_Command.Learn);
                bool finestra_non_valida = !(activation_control_type == Control_ImageTable.TableType.Armors
                    || activation_control_type == Control_ImageTable.TableType.Equipment);
                // MoveToChest is offered only when a chest is present and the table is not Armors,
                // Equipment or Bags. It goes to the front and replaces Throw. Both operands of &
                // are plain bools, so the result matches &&.
                if ((cassa_presente & finestra_non_valida) && activation_control_type != Control_ImageTable.TableType.Bags)
                {
                    commands.Insert(0, Inventory_Command.MoveToChest);

                    commands.Remove(Inventory_Command.Throw);
                }
                if (activation_control_type == Control_ImageTable.TableType.Bags)
                {
                    if (activation_control_type == Control_ImageTable.TableType.OtherEvent)
                    {
                        commands.Remove(Inventory_Command.OrderBox);
                    }
                    else if (activation_control_type == Control_ImageTable.TableType.Inventory)
                    {
                        commands.Remove(Inventory_Command.OrderSingleBag);
                    }
                    // For a bag, a destination is an actor with at least one empty bag slot. The
                    // current actor is excluded.
                    if (allowed_destinations_for_give_bag(player_index, actor, item, true).Count() > 0)
                    {
                        commands.Add(Inventory_Command.GiveTo);
                    }
                    // EmptyBag requires a chest. FillWith is appended at the end for bags.
                    if (!shop_mode & cassa_presente)
                    {
                        commands.Add(Inventory_Command.EmptyBag);
                    }
                    commands.Add(Inventory_Command.FillWith);
                }
                else
                {
                    // For a non-bag item, GiveTo appears only if some other actor has room for at
                    // least one more of it.
                    if (allowed_destinations_for_give(player_index, actor, item, true).Count() > 0)
                    {
                        commands.Add(Inventory_Command.GiveTo);
                    }
                }
            }
            else
            {
                // Without an actor, Favorite and Throw are removed. Give destinations may include
                // any actor, since exclude_actor is false.
                commands.Remove(Inventory_Command.Favorite);
                commands.Remove(Inventory_Command.Throw);
                if (allowed_destinations_for_give(player_index, actor, item, false).Count() > 0)
                {
                    commands.Add(Inventory_Command.GiveTo);
                }
            }

            if (item.is_equip)
            {
                if (actor == null)
                {
                    //aggiungiamo automatically
                    var actor_auto_equip = player.party.find_autoequip_actor(item);
                    if (actor_auto_equip != null)
                    {
                        int ind = commands.IndexOf(Inventory_Command.Take);
                        commands.RemoveAt(ind);
                        commands.Insert(ind, Inventory_Command.TakeAndEquip);
                    }
                    // A broken item cannot be thrown; Destroy is appended at the end instead.
                    if (item.broken)
                    {
                        commands.Remove(Inventory_Command.Throw);
                        commands.Add(Inventory_Command.Destroy);
                    }
                }
                else
                {
                    // Checks with == whether the item is among the actor's current equips. That
                    // decides between the Unequip path and the Equip path.
                    bool equipped_item = actor.equips.Any(x => x == item);//cerco se è tra le armature dell'attore
                    int iter;
                    if (equipped_item)
                    {
                        // An equipped item viewed in Armors or Equipment cannot be moved, split or
                        // given. Its commands are built from index 0 in order: UnequipCosplay,
                        // then Unequip, then Repair if damaged.
                        if (activation_control_type == Control_ImageTable.TableType.Armors
                            || activation_control_type == Control_ImageTable.TableType.Equipment)
                        {
                            if (activation_control_type == Control_ImageTable.TableType.OtherEvent)
                            {
                                commands.Remove(Inventory_Command.OrderBox);
                            }
                            else
                            {
                                commands.Remove(Inventory_Command.OrderSingleBag);
                            }
                            commands.Remove(Inventory_Command.Move);
                            commands.Remove(Inventory_Command.Split);
                            commands.Remove(Inventory_Command.GiveTo);
                            iter = 0;
                            if (item.is_armor)
                            {
                                if (item.equip_object.etype_id == 2 || item.equip_object.etype_id == 3)
                                {
                                    // etype 2 pairs with cosplay slot 0 and etype 3 with cosplay
                                    // slot 1. For example, an etype 3 armor with slot 1 filled and
                                    // durability 5 of 10 starts the list with UnequipCosplay,
                                    // Unequip, Repair.
                                    if ((item.equip_object.etype_id == 2 && actor.cosplay_equipment[0] != null) || (item.equip_object.etype_id == 3 && actor.cosplay_equipment[1] != null))
                                    {
                                        commands.Insert(iter, Inventory_Command.UnequipCosplay);
                                        iter++;
                                    }
                                }
                            }
                            commands.Insert(iter, Inventory_Command.Unequip);
                            iter++;
                            if (item.durability < item.equip_object.max_durability)
                            {
                                commands.Insert(iter, Inventory_Command.Repair);
                            }
                        }
                        else
                        {// item equippato nella finestra dell'attore
                            // index_to_add starts after MoveToChest when it is present. Each
                            // optional command then goes right after the previous one, so the
                            // order is Equip, EquipCosplay, Repair.
                            int index_to_add = 0;
                            if (commands.Contains(Inventory_Command.MoveToChest))
                            {
                                index_to_add += 1;
                            }
                            commands.Insert(index_to_add, Inventory_Command.Equip);
                            // EquipCosplay needs a dressing table nearby and an armor whose etype
                            // is 2 or 3.
                            if (player.dressingtable_closeby && item.is_armor)//per il cosplay
                            {
                                if (item.equip_object.etype_id == 2 || item.equip_object.etype_id == 3)
                                {
                                    index_to_add += 1;
                                    commands.Insert(index_to_add, Inventory_Command.EquipCosplay);
                                }
                            }
                            if (item.durability < item.equip_object.max_durability)
                            {
                                index_to_add += 1;
                                commands.Insert(index_to_add, Inventory_Command.Repair);
                            }
                            if (item.broken)
                            {
                                commands.Remove(Inventory_Command.Throw);
                                commands.Add(Inventory_Command.Destroy);
                            }
                        }
                    }
                    else
                    {
                        //item equippato non nella finestra degli attori e non dell'attore selezionato
                        int iter1 = 0;
                        if (commands.Contains(Inventory_Command.MoveToChest))
                        {
                            iter1++;
                        }
                        commands.Insert(iter1, Inventory_Command.Equip);
                        if (player.dressingtable_closeby && item.is_armor)//per il cosplay
                        {
                            if (item.equip_object.etype_id == 2 || item.equip_object.etype_id == 3)
                            {
                                iter1++;
                                commands.Insert(iter1, Inventory_Command.EquipCosplay);
                            }
                        }
                        if (item.durability < item.equip_object.max_durability)
                        {
                            iter1++;
                            commands.Insert(iter1, Inventory_Command.Repair);
                        }
                        if (item.broken)
                        {
                            commands.Remove(Inventory_Command.Throw);
                            commands.Add(Inventory_Command.Destroy);
                        }
                    }
                }
            }
            else if (item.is_usableItem && actor != null)
            {
                bool menu_ok = false;
                // Objects with an id above 1000 skip the UsableItem checks and count as usable.
                if (item.@object.id > 1000)
                {
                    menu_ok = true;
                }
                else
                {
                    UsableItem temp_item = item.@object as UsableItem;
                    if (temp_item.menu_ok)
                    {
                        // Otherwise, the item must allow menu use and either target the user or
                        // have at least one valid target in the actor's party.
                        if (temp_item.scope == UsableItem.Scope.TheUser
                            || Window_Command_ActorChoice.item_target_list(actor.party, item, actor).Any())
                        {
                            menu_ok = true;
                        }
                    }
                }
                if (menu_ok)
                {
                    // Exactly one use command is inserted: UseItemAllParty for a TAG feature with
                    // data_id 111, otherwise Place for seeds and ids above 1000, otherwise
                    // UseItem. It goes at index 1 when MoveToChest holds index 0, else at index 0.
                    if (commands.Contains(Inventory_Command.MoveToChest))
                    {
                        if (item.@object.features.Where(x => x.code == FeatureCode.TAG && x.data_id == 111).ToList().Count>0)
                        {
                            commands.Insert(1, Inventory_Command.UseItemAllParty);
                        }
                        else if (item.is_seed || item.@object.id > 1000)
                        {
                            commands.Insert(1, Inventory_Command.Place);
                        }
                        else
                        {
                            commands.Insert(1, Inventory_Command.UseItem);
                        }
                    }
                    else
                    {
                        if (item.@object.features.Where(x => x.code == FeatureCode.TAG && x.data_id == 111).ToList().Count>0)
                        {
                            commands.Insert(0, Inventory_Command.UseItemAllParty);
                        }
                        else if (item.is_seed || item.@object.id > 1000)
                        {
                            commands.Insert(0, Inventory_Command.Place);
                        }
                        else
                        {
                            commands.Insert(0, Inventory_Command.UseItem);
                        }
                    }
                }
            }

            if (actor != null)
            {
                // SingleOrDefault yields null when the item has no BAG feature, and throws if it
                // has more than one.
                BaseItem.Feature bag_command = item.features.Where(x => x.code == FeatureCode.BAG).SingleOrDefault();
                if (bag_command != null)
                {
                    // In the Bags table, a bag item can be unequipped but not split or moved. In
                    // other tables it gets Equip instead. Either way the command follows
                    // MoveToChest when present, and UseItem is dropped afterward.
                    if (activation_control_type == Control_ImageTable.TableType.Bags)
                    {
                        commands.Remove(Inventory_Command.Split);
                        commands.Remove(Inventory_Command.Move);
                        if (commands.Contains(Inventory_Command.MoveToChest))
                        {
                            commands.Insert(1, Inventory_Command.Unequip);
                        }
                        else
                        {
                            commands.Insert(0, Inventory_Command.Unequip);
                        }
                    }
                    else
                    {
                        if (commands.Contains(Inventory_Command.MoveToChest))
                        {
                            commands.Insert(1, Inventory_Command.Equip);
                        }
                        else
                        {
                            commands.Insert(0, Inventory_Command.Equip);
                        }
                    }
                    commands.Remove(Inventory_Command.UseItem);
                }
            }

            return commands;
        }
        /// <summary>
        /// Own-party battle actors qualify when they have an empty bag slot, skipping actor only if
        /// exclude_actor is true. Battle actors of every player this player may interact with are
        /// then added on the same test, without that exclusion.
        /// </summary>
        public static List<Game_Actor> allowed_destinations_for_give_bag(int origin_player, Game_Actor actor, Game_BaseItem item, bool exclude_actor)
        {
            Game_Player player = GameLogic.players[origin_player];
            Game_Party party = player.party;
            List<Game_Actor> destinations = new List<Game_Actor>();

            // The Count check only guards the loop; an empty battle_actors list yields no
            // own-party destinations either way.
            if (party.battle_actors.Count > 0)
            {
                foreach (int index in party.battle_actors)
                {
                    Game_Actor a = GameLogic.actors[index];
                    if (!exclude_actor || a != actor)
                    {
                        if (a.inventory.bags.Any(x => x == null))
                        {
                            destinations.Add(a);
                        }
                    }
                }
            }

            if (player.is_players_interaction_allowed)
            {
                foreach (int index_player in player.interaction_allowed_players)
                {
                    foreach (int actor_player in GameLogic.parties[index_player].battle_actors)
                    {
                        Game_Actor a = GameLogic.actors[actor_player];
                        if (a.inventory.bags.Any(x => x == null))
                        {
                            destinations.Add(a);
                        }
                    }
                }
            }

            return destinations;
        }
        /// <summary>
        /// Builds two entries: the trade action, then Inspect.
        /// </summary>
        static List<Inventory_Command> create_shop_options(bool sell)
        {
            List<Inventory_Command> commands = new List<Inventory_Command>();
            if (sell)
            {
                commands.Add(Inventory_Command.Sell);
            }
            else
            {
                commands.Add(Inventory_Command.Buy);
            }

            commands.Add(Inventory_Command.Inspect);
            return commands;
        }
        /// <summary>
        /// Same two-pass scan as the bag version, but an actor qualifies when
        /// available_space_for(item) is above 0.
        /// </summary>
        public static List<Game_Actor> allowed_destinations_for_give(int origin_player, Game_Actor actor, Game_BaseItem item, bool exclude_actor)
        {
            Game_Player player = GameLogic.players[origin_player];
            Game_Party party = player.party;
            List<Game_Actor> destinations = new List<Game_Actor>();

            if (party.battle_actors.Count > 0)
            {
                foreach (int index in party.battle_actors)
                {
                    Game_Actor a = GameLogic.actors[index];
                    if (!exclude_actor || a != actor)
                    {
                        if ((a.inventory.available_space_for(item)) > 0)
                        {
                            destinations.Add(a);
                        }
                    }
                }
            }

            if (player.is_players_interaction_allowed)
            {
                foreach (int index_player in player.interaction_allowed_players)
                {
                    foreach (int actor_player in GameLogic.parties[index_player].battle_actors)
                    {
                        Game_Actor a = GameLogic.actors[actor_player];
                        if ((a.inventory.available_space_for(item)) > 0)
                        {
                            destinations.Add(a);
                        }
                    }
                }
            }

            return destinations;
        }
        /// <summary>
        /// Achievements appear only for player 0, and Resign only outside IronNerdMode. The other
        /// six entries are always present, in fixed order.
        /// </summary>
        public static List<Inventory_Command> create_phone_options(int player_index, Game_Actor actor)
        {
            List<Inventory_Command> commands = new List<Inventory_Command>();
            commands.Add(Inventory_Command.Statistics);
            commands.Add(Inventory_Command.Doompedia);
            commands.Add(Inventory_Command.Crafting);
            commands.Add(Inventory_Command.LevelUp);
            if (player_index == 0)
            {
                commands.Add(Inventory_Command.Achievements);
            }
            commands.Add(Inventory_Command.QuestLog);
            if (!GameLogic.IsIronNerdMode)
            {
                commands.Add(Inventory_Command.Resign);
            }
            commands.Add(Inventory_Command.OrderAll);
            return commands;
        }
        public static List<Inventory_Command> create_doompedia_options()
        {
            List<Inventory_Command> commands = new List<Inventory_Command>();
            commands.Add(Inventory_Command.Bestiary);
            commands.Add(Inventory_Command.States);
            commands.Add(Inventory_Command.RecipeBook);
            return commands;
        }
        /// <summary>
        /// DetailedStats and SimpleStats swap, so the menu offers the view not currently shown.
        /// OrderParty, LevelUp and the party-changing commands are left out in shop mode. For
        /// example, outside a shop with detailed stats showing, debug off, two players and three
        /// battle actors, the list is OrderParty, SimpleStats, LevelUp, Sort, ChangePlayer.
        /// </summary>
        static List<Inventory_Command> create_actor_options(int player_index, Game_Actor actor, bool showing_detailed_stats, bool shop_mode)
        {
            List<Inventory_Command> commands = new List<Inventory_Command>();
            if (!shop_mode)
            {
                commands.Add(Inventory_Command.OrderParty);
            }
            if (!showing_detailed_stats)
            {
                commands.Add(Inventory_Command.DetailedStats);
            }
            else
            {
                commands.Add(Inventory_Command.SimpleStats);
            }
            if (!shop_mode)
            {
                commands.Add(Inventory_Command.LevelUp);
            }
            commands.Add(Inventory_Command.Sort);
            if (!shop_mode)
            {
                // Removing a character needs debug mode and more than one battle actor, so a party
                // is never emptied this way.
                if (ApplicationSettings.DebugMode)
                {
                    var count_players = GameLogic.players[player_index].party.battle_actors.Count();
                    if (count_players > 1)
                    {
                        commands.Add(Inventory_Command.RemoveCharacterFromParty);
                    }
                }
                // ChangePlayer needs more than one player and more than one battle actor in this
                // player's party.
                if (GameLogic.players.Length > 1)
                {
                    var count_players = GameLogic.players[player_index].party.battle_actors.Count();
                    if (count_players > 1)
                    {
                        commands.Add(Inventory_Command.ChangePlayer);
                    }
                }
            }
            return commands;
        }

        /// <summary>
        /// Looks up each command's label Term from the system terms. Most use numeric indexes into
        /// commands, some use string keys, and Buy, Sell and Statistics use vocab.
        /// </summary>
        public static Term option_description(Inventory_Command command)
        {
            switch (command)
            {
                case Inventory_Command.Statistics:
                    return DataBase.system.terms.vocab["total_recap"];
                case Inventory_Command.Crafting:
                    return DataBase.system.terms.commands[64];
                case Inventory_Command.RecipeBook:
                    return DataBase.system.terms.commands[56];
                case Inventory_Command.LevelUp:
                    return DataBase.system.terms.commands[57];
                case Inventory_Command.Resign:
                    return DataBase.system.terms.commands[65];
                case Inventory_Command.OrderAll:
                    return DataBase.system.terms.commands[122];
                case Inventory_Command.TakeAndEquip:
                    return DataBase.system.terms.commands[40];
                case Inventory_Command.Take:
                    return DataBase.system.terms.commands[29];
                case Inventory_Command.Learn:
                    return DataBase.system.terms.commands[331];
                case Inventory_Command.TakeAll:
                    return DataBase.system.terms.commands[30];
                case Inventory_Command.Move:
                    return DataBase.system.terms.commands[31];
                case Inventory_Command.OrderSingleBag:
                    return DataBase.system.terms.commands[353];
                case Inventory_Command.OrderBox:
                    return DataBase.system.terms.commands[368];
                case Inventory_Command.Buy:
                    return DataBase.system.terms.vocab[0];
                case Inventory_Command.Sell:
                    return DataBase.system.terms.vocab[1];
                case Inventory_Command.Inspect:
                    return DataBase.system.terms.commands[33];
                case Inventory_Command.Compare:
                    return DataBase.system.terms.commands[34];
                case Inventory_Command.Throw:
                    return DataBase.system.terms.commands[35];
                case Inventory_Command.Unequip:
                    return DataBase.system.terms.commands[36];
                case Inventory_Command.UnequipCosplay:
                    return DataBase.system.terms.commands[249];
                case Inventory_Command.ShowBag:
                    return DataBase.system.terms.commands[39];
                case Inventory_Command.MoveToChest:
                    return DataBase.system.terms.commands[62];
                case Inventory_Command.MakeLeader:
                    return DataBase.system.terms.commands[108];
                case Inventory_Command.OrderParty:
                    return DataBase.system.terms.commands["Inventory_OrderParty"];
                case Inventory_Command.QuestLog:
                    return DataBase.system.terms.commands[136];
                case Inventory_Command.Favorite:
                    return DataBase.system.terms.commands[139];
                case Inventory_Command.Bestiary:
                    return DataBase.system.terms.commands[251];
                case Inventory_Command.Doompedia:
                    return DataBase.system.terms.commands[345];
                case Inventory_Command.States:
                    return DataBase.system.terms.commands[344];
                case Inventory_Command.DetailedStats:
                    return DataBase.system.terms.commands["Inventory_DetailedStats"];
                case Inventory_Command.SimpleStats:
                    return DataBase.system.terms.commands["Inventory_SimpleStats"];
                case Inventory_Command.Sort:
                    return DataBase.system.terms.commands["Inventory_Sort"];
                case Inventory_Command.FillWith:
                    return DataBase.system.terms.commands["Inventory_FillWith"];
                case Inventory_Command.Split:
                    return DataBase.system.terms.commands[32];
                case Inventory_Command.Equip:
                    return DataBase.system.terms.commands[37];
                case Inventory_Command.EquipCosplay:
                    return DataBase.system.terms.commands[248];
                case Inventory_Command.UseItem:
                    return DataBase.system.terms.commands[38];
                case Inventory_Command.Place:
                    return DataBase.system.terms.commands[336];
                case Inventory_Command.UseItemAllParty:
                    return DataBase.system.terms.commands[253];
                case Inventory_Command.GiveTo:
                    return DataBase.system.terms.commands[49];
                case Inventory_Command.EmptyBag:
                    return DataBase.system.terms.commands[357];
                case Inventory_Command.RemoveCharacterFromParty:
                    return DataBase.system.terms.commands[63];
                case Inventory_Command.ChangePlayer:
                    return DataBase.system.terms.commands[321];
                case Inventory_Command.Repair:
                    return DataBase.system.terms.commands["inventory_repair"];
                case Inventory_Command.Destroy:
                    return DataBase.system.terms.commands["inventory_destroy"];
                case Inventory_Command.Achievements:
                    return DataBase.system.terms.commands["inventory_achievements"];
                default:
                    // Commands without a case get a generated Term made from the enum name
                    // followed by "non presente", so a label is always returned.
                    return new Term(string.Format("{0} non presente", command.ToString()));
            }
        }
        /// <summary>
        /// Defers entirely to the base update.
        /// </summary>
        public override void update()
        {
            base.update();
        }
    }
}
