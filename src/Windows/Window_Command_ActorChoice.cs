/*
 * Shows a one-column command window where a player picks which actor or group of actors an item
 * action applies to. Each static builder (use, give, give bag, equip, cosplay equip) fills three
 * outputs: option texts, a dictionary from option index to target actors, and one enabled flag per
 * option. These outputs have the same shape as the constructor and setup parameters. The actor
 * property returns the first target of the selected row, and update_help passes it to the help
 * window. start_wait_animation replaces the handler set with a reduced one, and end_wait_animation
 * puts the full set back, so the two calls must be paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.SpriteSet;

namespace PELRILOR.Windows {
    /// <summary>
    /// The window keeps three index-aligned collections: options_list[i] is drawn as row i,
    /// enabled_list[i] picks that row's color, and target_list[i] holds the actors behind the row.
    /// All three must cover every command row, otherwise draw_item or actor throws for the missing
    /// index.
    /// </summary>
    public class Window_Command_ActorChoice : Window_Command {
        /// <summary>
        /// Every builder uses keys that count up from 0, so a key matches the row index that actor
        /// looks up.
        /// </summary>
        public Dictionary<int, List<Game_Actor>> target_list = new Dictionary<int, List<Game_Actor>>();
        /// <summary>
        /// Copied from versione_ridotta; when it is true the constructor applies the multiplayer
        /// opacity.
        /// </summary>
        private bool ridotta;

        public List<string> options_list;

        public Game_BaseItem activation_item;
        public int count;

        public List<bool> enabled_list;
        public Inventory_Command mode;
        /// <summary>
        /// Holds the full handler set while the reduced wait-animation set is active, and is null
        /// at all other times.
        /// </summary>
        Dictionary<string, Action> saved_handler = null;
        /// <summary>
        /// Guards end_wait_animation so the saved handlers are restored and :selection is fired
        /// only once per wait.
        /// </summary>
        bool waiting_for_animation = false;

        /// <summary>
        /// Chooses between set_target and set_actor when the help window is updated.
        /// </summary>
        public bool target_mode;

        /// <summary>
        /// The fields must be assigned before initialize_big_buttons and fitting_height, because
        /// the height comes from the command count. commands must not be null here, because its
        /// Count is read directly. initialize() runs last; it builds the command list and passes x,
        /// y, width and the computed height to the base window.
        /// </summary>
        public Window_Command_ActorChoice(int player_index, bool versione_ridotta, Game_BaseItem selected_item,
                int count,
                List<string> commands, Dictionary<int, List<Game_Actor>> targets, List<bool> enableds,
                int x, int y, int width) {

            this.count = count;
            this.activation_item = selected_item;
            this.player_index = player_index;
            ridotta = versione_ridotta;
            options_list = commands;
            target_list = targets;

            enabled_list = enableds;
            this.x = x;
            this.y = y;
            this.width = width;
            initialize_big_buttons(commands.Count);
            height = fitting_height(options_list.Count);
            // Lets a touch outside the window close it.
            can_close_touching_outside = true;
            if (ridotta) {
                set_multiplayer_opacity();
            }

            initialize();
        }

        /// <summary>
        /// With target_mode set, the help text describes the selected row's first actor as a target
        /// rather than as the acting actor.
        /// </summary>
        internal override void update_help() {
            if (help_window != null) {
                if (target_mode) {
                    _help_window.set_target(actor);
                } else {
                    _help_window.set_actor(actor);
                }
                _help_window.refresh();
            }
        }

        /// <summary>
        /// Rebuilds the window in place from new outputs of a builder: it recreates the commands,
        /// recomputes the height and padding, recreates the contents bitmap, then redraws. The
        /// index is clamped only after the redraw. For example, with the index at 3 and two new
        /// options, the index becomes 1 and options_change is true so the caller can react to the
        /// moved selection. With zero options the index becomes -1.
        /// </summary>
        public void setup(List<string> options,
                Dictionary<int, List<Game_Actor>> targets, List<bool> enableds,
                out bool options_change) {

            options_change = false;
            options_list = options;
            target_list = targets;
            enabled_list = enableds;
            make_command_list();
            height = fitting_height(options_list.Count);
            update_padding();
            create_contents();
            refresh();

            if (index >= options.Count) {
                options_change = true;
                this.index = options.Count - 1;
            }
        }

        /// <summary>
        /// Starts the selection on the first row. show later replaces it with select_last.
        /// </summary>
        public void initialize() {
            if (options_list != null) {
                initialize_big_buttons(options_list.Count);
            }

            make_command_list();
            initialize(x, y, width, height);
            select(0);
            refresh();
        }

        /// <summary>
        /// Each option text serves as both the command name and its symbol, so two identical texts
        /// produce two identical symbols.
        /// </summary>
        internal override void make_command_list() {
            if (options_list == null) {
                return;
            }

            clear_command_list();
            foreach (string command in options_list) {
                add_command(command, command);
            }
        }

        /// <summary>
        /// Restores the last chosen row before drawing, so reopening the window keeps the previous
        /// selection.
        /// </summary>
        public override void show() {
            select_last();
            refresh();
            base.show();
            return;
        }

        /// <summary>
        /// Disabled rows are drawn in the system vocabulary color. With big buttons, the text
        /// baseline moves down by item_height/2 - 12; for a 48-pixel row that is 12 pixels.
        /// </summary>
        internal override void draw_item(int index) {
            Rect rect = item_rect_for_text(index);
            int _y = rect.y;
            if (big_buttons) {
                _y = rect.y + item_height / 2 - 12;
            }

            if (enabled_list[index]) {
                draw_text_ex(rect.x, _y, options_list[index], rect.width);
            } else {
                change_color(text_color((int)VocabColor.System));
                draw_text_ex(rect.x, _y, options_list[index], rect.width);
            }
            // Tall rows other than the top visible row get a 1-pixel separator line. It sits one
            // pixel above the row and is inset by 4 pixels on each side (x + 4, width - 8).
            if (item_height > 32 && index != top_row) {

                rect.y -= 1;
                rect.height = 1;
                rect.x += 4;
                rect.width -= 8;

                Graphics.fill_rect(contents, rect, get_ui_color(UiColorOpt.ColorGrayColorGrey2));
            }
        }

        /// <summary>
        /// Returns null when the selected row's target list is empty. An index with no key, such as
        /// -1, throws. The setter ignores any assigned value.
        /// </summary>
        public override Game_Actor actor {
            get {
                return target_list[index].ElementAtOrDefault(0);
            }

            set { }
        }

        public override void hide() {
            base.hide();
        }


        /// <summary>
        /// The outputs stay null when the item is not for friends or when no actor passes the
        /// target test, so callers must check for null. Otherwise exactly one branch fills them: an
        /// own-party row and a coalition row for all_party, a single row for for_all or for_user,
        /// or one row per actor.
        /// </summary>
        public static void item_target_actors_string(int player_index,
                Game_BaseItem selected_item,
                Game_Actor actor, out List<string> options,
                out Dictionary<int, List<Game_Actor>> targets, out List<bool> enableds,
                bool all_party) {

            options = null;
            targets = null;
            enableds = null;


            UsableItem usable_item = selected_item.@object as UsableItem;
            if (!usable_item.for_friend) {
                return;
            }

            // list
            IEnumerable<Game_Actor> party_list = item_target_list(actor.party, selected_item, actor)
                .Select(a => a as Game_Actor);
            // Candidates are re-sorted so the current player's actors come first, whatever order
            // item_target_list produced.
            List<Game_Actor> actors_list = order_actor_targets(player_index, actor, party_list).ToList();

            if (actors_list.Count == 0) {
                return;
            }

            options = new List<string>();
            enableds = new List<bool>();
            targets = new Dictionary<int, List<Game_Actor>>();

            if (all_party) {
                string icons = "";

                List<Game_Actor> self_party = new List<Game_Actor>();
                foreach (Game_Actor a in actors_list) {
                    if (a.party == actor.party) {
                        self_party.Add(a);
                    }
                }

                // numero is the party's held quantity of this item id. A group row is enabled only
                // when the party holds at least one item per target. For example, holding 3 with 4
                // targets disables the row.
                int numero = actor.party.item_number_from_id((int)selected_item._item_id);
                // When every candidate belongs to the actor's own party, the own-party row would
                // duplicate the coalition row, so only the coalition row is built.
                bool filled = actors_list.Count == self_party.Count;

                if (!filled) {
                    //options
                    foreach (Game_Actor act in self_party) {
                        // Each target contributes its icon escape followed by a space. The format
                        // then receives the icon strip and an "xN item" label.
                        icons += $"\\I[{act.actor.icon_index}] ";
                    }
                    options.Add(string.Format(DataBase.system.terms.commands["command_inv_use_on_friend_format2"].name, icons,
                        string.Format("x{0} {1}", self_party.Count, selected_item.GetIconTextEx())));

                    //targets
                    targets.Add(0, self_party);

                    //enableds
                    enableds.Add(self_party.Count > 0 && !(numero < self_party.Count));
                }

                // coalition option
                icons = "";

                foreach (Game_Actor act in actors_list) {
                    icons += $"\\I[{act.actor.icon_index}] ";
                }
                options.Add(string.Format(DataBase.system.terms.commands["command_inv_use_on_friend_format2"].name, icons,
                    string.Format("x{0} {1}", actors_list.Count, selected_item.GetIconTextEx())));

                //targets
                targets.Add(targets.Count, actors_list);

                //enableds
                enableds.Add(actors_list.Count > 0 && !(numero < actors_list.Count));
                return;

            } else if (usable_item.for_all) {
                // One row applies the item to every candidate together.
                options.Add(DataBase.system.terms.commands["command_inv_use_on_everyone"].ToStringEx(false));

                //targets
                targets.Add(0, actors_list);

                //enableds
                enableds.Add(actors_list.Count > 0);

                return;
            } else if (usable_item.for_user) {
                // The row names the acting actor. The target list comes from the for_user path of
                // item_target_list, which yields at most that actor.
                options.Add(string.Format(DataBase.system.terms.commands["command_inv_use_on_friend_format2"].name,
                    actor_to_string_background(actor, false, player_index), selected_item.GetIconTextEx()));

                //targets
                targets.Add(0, actors_list);

                //enableds
                enableds.Add(actors_list.Count > 0);
            } else {
                // One row per candidate, each holding a single target and always enabled. Row i
                // targets actors_list[i] in sorted order.
                for (int i = 0; i < actors_list.Count; i++) {
                    Game_Actor actor1 = actors_list[i];
                    targets.Add(i, new List<Game_Actor> { actor1 });
                    options.Add(string.Format(DataBase.system.terms.commands["command_inv_use_on_friend_format2"].name,
                        actor_to_string_background(actor1, false, player_index), selected_item.GetIconTextEx()));
                    enableds.Add(true);
                }
            }
        }

        /// <summary>
        /// OrderByDescending on a bool puts true first, so actors owned by player_index lead and
        /// every group is then sorted by battle_index. For example, with player_index 0, actors
        /// (player 1, slot 0) and (player 0, slot 2) come out as player 0's actor first.
        /// </summary>
        private static IOrderedEnumerable<Game_Actor> order_actor_targets(int player_index, Game_Actor actor, IEnumerable<Game_Actor> unsorted) {
            return unsorted.OrderByDescending(x => x.player_index == player_index).ThenBy(xx => xx.battle_index);
        }


        /// <summary>
        /// Lists only allowed destinations that have at least one null bag slot. i counts only the
        /// rows actually added, so keys stay contiguous even when actors are skipped. Every row is
        /// enabled.
        /// </summary>
        public static void give_bag_target_actors_string_other_players(int player_index,
                Game_BaseItem selected_item, Game_Actor actor,
                bool exclude_actor, out List<string> options,
                out Dictionary<int, List<Game_Actor>> targets, out List<bool> enableds) {
            options = null;
            targets = null;
            enableds = null;

            Game_Player player = GameLogic.players[actor.player_index];

            options = new List<string>();
            targets = new Dictionary<int, List<Game_Actor>>();
            enableds = new List<bool>();
            int i = 0;

            List<Game_Actor> result = Window_Command_InventoryOptions.allowed_destinations_for_give_bag(player_index, actor, selected_item, exclude_actor);
            IEnumerable<Game_Actor> actors_list = order_actor_targets(player_index, actor, result);

            foreach (Game_Actor a in actors_list) {
                if (a == null) {
                    continue;
                }

                if (a.inventory.bags.Any(x => x == null)) {
                    string name = string.Format(DataBase.system.terms.commands["command_inv_give_to_friend_format2"].name,
                        actor_to_string_background(a, false, player_index),
                        selected_item.GetIconTextEx());
                    options.Add(name);

                    targets.Add(i, new List<Game_Actor> { a });

                    enableds.Add(true);

                    i++;
                }
            }
        }

        /// <summary>
        /// Skips null destinations and any actor with no space for the item. Each remaining actor
        /// gets an enabled row whose text can carry extra markers: how many of the item it already
        /// holds, a favorite icon, an equipped icon and a tracked icon. i counts only the rows
        /// added.
        /// </summary>
        public static void give_target_actors_string_other_players(int player_index,
                Game_BaseItem selected_item, Game_Actor actor,
                bool exclude_actor,
                out List<string> options, out Dictionary<int, List<Game_Actor>> targets,
                out List<bool> enableds) {
            options = null;
            targets = null;
            enableds = null;

            Game_Player player = GameLogic.players[actor.player_index];

            options = new List<string>();
            targets = new Dictionary<int, List<Game_Actor>>();
            enableds = new List<bool>();
            int i = 0;

            List<Game_Actor> result = Window_Command_InventoryOptions.allowed_destinations_for_give(player_index, actor, selected_item, exclude_actor);
            IEnumerable<Game_Actor> actors_list = order_actor_targets(player_index, actor, result);

            foreach (Game_Actor a in actors_list) {
                if (a == null) {
                    continue;
                }

                if (a.inventory.available_space_for(selected_item) <= 0) {
                    continue;
                }

                // Adds up the quantities of inventory entries equal to selected_item, while the
                // favorite and weapon checks below compare by item id and class.
                int card_number = a.inventory.Where(x => x.Item1 == selected_item).Sum(x => x.Item2);
                string name = string.Format(DataBase.system.terms.commands["command_inv_give_to_friend_format2"].name,
                        actor_to_string_background(a, false, player_index),
                        selected_item.GetIconTextEx());
                if (card_number > 0) {
                    name += string.Format(" \\I[{0}] {1}", 1723, card_number);
                }
                
                // The favorite marker is added at most once, even if the item appears in several
                // favorite slots.
                foreach (Game_BaseItem item in a.favorite_items) {
                    if (item != null && item._item_id == selected_item._item_id && item._class == selected_item._class) {
                        name += string.Format(" \\I[{0}]", IconId.INV_FAVORITE);
                        break;
                    }
                }
                Game_BaseItem battle_item = a.battle_weapon;
                if (battle_item != null && !battle_item.is_nil) {
                    if (battle_item._item_id == selected_item._item_id && battle_item._class == selected_item._class) {
                        name += string.Format(" \\I[{0}]", IconId.EQUIP);
                    }
                }

                // The tracked check runs only in multiplayer and only for actors of other players.
                // It scans every player's tracked items for an entry with the same id and class
                // that was ordered by the recipient's player.
                if (GameLogic.players.Length > 1 && a.player_index != player_index) {
                    // check if it is going to stay in the inventory
                    bool tracked = false;
                    foreach (Game_Player pl in GameLogic.players) {
                        // The outer loop stops once a match was found in an earlier player, so the
                        // tracked icon is appended at most once.
                        if (tracked) {
                            break;
                        }

                        if (pl.tracked_Items != null) {
                            foreach (Game_Player.Tracked_item t_i in pl.tracked_Items) {
                                if (t_i != null) {
                                    if(t_i.item._item_id == selected_item._item_id && t_i.item._class == selected_item._class && t_i.player_that_order_index == a.player_index) {
                                        tracked = true;
                                        name += string.Format(" \\I[{0}]", 944);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                options.Add(name);

                targets.Add(i, new List<Game_Actor> { a });
                enableds.Add(true);

                i++;
            }
        }

        /// <summary>
        /// An owner icon is prefixed only when the actor belongs to a player other than the viewer.
        /// Player indices 1 to 3 each choose their own icon, and any other index keeps the default.
        /// For example, a viewer with index 0 looking at an actor of player 2 gets icon 852
        /// followed by the name.
        /// </summary>
        static string actor_to_string_background(Game_Actor interaction_actor, bool icon_only, int current_player_index) {
            string result = "";
            if (interaction_actor.player_index!= current_player_index) {
                int icon = 884;
                switch (interaction_actor.player_index) {
                    case 1:
                        icon = 900;
                        break;

                    case 2:
                        icon = 852;
                        break;

                    case 3:
                        icon = 868;
                        break;
                }

                result += $"\\RP\\I[{icon}]\\RSP";
            }

            if (icon_only) {
                result += interaction_actor.actor.ToStringEx(ListDisplayMode.IconOnly);
            } else {
                result += interaction_actor.actor.ToStringEx(ListDisplayMode.IconColoredName);
            }

            return result;
        }

        /// <summary>
        /// Builds one row per battle actor of base_actor's party, with i advanced once per actor.
        /// For equipment, an equippable actor gets an enabled row. Otherwise the actor gets a
        /// disabled row that either uses the generic text or lists each returned cause as a
        /// parameter name, joined by commas. For any other item, the first empty or nil bag slot
        /// gives an enabled row, and full bags give a disabled row.
        /// </summary>
        public static void equip_target_actors_string(int player_index,
                Game_BaseItem selected_item,
                Game_Actor base_actor, out List<string> options,
                out Dictionary<int, List<Game_Actor>> targets, out List<bool> enableds) {
            options = new List<string>();
            targets = new Dictionary<int, List<Game_Actor>>();
            enableds = new List<bool>();

            int i = 0;
            foreach (int id in base_actor.party.battle_actors) {
                Game_Actor actor = GameLogic.actors[id];
                string actor_string = actor_to_string_background(actor, false, player_index);

                if (selected_item.is_equip) {
                    int etype = (selected_item.@object as EquipItem).etype_id;
                    if (actor.equippable(selected_item)) {
                        options.Add(string.Format(DataBase.system.terms.commands["command_inv_equip_format2"].name, actor_string, selected_item.GetIconTextEx()));
                        targets.Add(i, new List<Game_Actor> { actor });
                        enableds.Add(true);

                    } else {
                        List<int> causes = actor.why_unequippable(selected_item);
                        string cause;
                        // The generic text is used when no causes come back or when cause 102 is
                        // present; otherwise the causes are listed by name.
                        if (causes == null || causes.Count == 0 || causes.Contains(102)) {// fallisce anche perche non ci sono slot liberi
                            cause = string.Format(DataBase.system.terms.commands["command_inv_cannotequip_format1"].name, actor_string, selected_item.GetIconTextEx());
                        } else {
                            cause = string.Format(DataBase.system.terms.commands["command_inv_cannotequip_format3"].name, actor_string, string.Join(",", causes.Select(x => DataBase.system.terms.@params[x].ToStringEx(true))), selected_item.GetIconTextEx());

                        }
                        options.Add(cause);
                        targets.Add(i, new List<Game_Actor> { actor });
                        enableds.Add(false);
                    }


                } else {
                    Game_Inventory inv = actor.inventory;

                    // The loop ends at the first free slot. The disabled row is added only when
                    // the last slot is also occupied, so each actor gets at most one row.
                    for (int j = 0; j < inv.bags.Count(); j++) {
                        Game_BaseItem bag = inv.bags.ElementAtOrDefault(j);
                        if (bag == null || bag.is_nil) {
                            options.Add(string.Format(DataBase.system.terms.commands["command_inv_equip_format2"].name, actor_string, selected_item.GetIconTextEx()));
                            targets.Add(i, new List<Game_Actor> { actor });
                            enableds.Add(true);
                            break;
                        } else {
                            if (j == inv.bags.Count() - 1) {
                                string cause = string.Format(DataBase.system.terms.commands["command_inv_cannotequip_format1"].name, actor_string, selected_item.GetIconTextEx());
                                options.Add(cause);
                                targets.Add(i, new List<Game_Actor> { actor });
                                enableds.Add(false);
                            }
                        }
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// For equipment, every battle actor gets an enabled row with no equippability test. A
        /// non-equip item adds no rows, although i still advances per actor.
        /// </summary>
        public static void equipcosplay_target_actors_string(int player_index,
                Game_BaseItem selected_item, Game_Actor base_actor, out List<string> options,
                out Dictionary<int, List<Game_Actor>> targets, out List<bool> enableds) {
            options = new List<string>();
            targets = new Dictionary<int, List<Game_Actor>>();
            enableds = new List<bool>();
            int i = 0;

            foreach (int id in base_actor.party.battle_actors) {
                Game_Actor actor = GameLogic.actors[id];

                if (selected_item.is_equip) {
                    int etype = (selected_item.@object as EquipItem).etype_id;
                    string actor_string = actor_to_string_background(actor, false, player_index);

                    options.Add(string.Format(DataBase.system.terms.commands["command_inv_equipcosplay_format1"].name, actor_string, selected_item.GetIconTextEx()));
                    targets.Add(i, new List<Game_Actor> { actor });
                    enableds.Add(true);
                }
                i++;
            }
        }

        /// <summary>
        /// Lazily yields actors that may receive the item, and yields nothing for a null item or
        /// one that is not for friends. A for_user item yields only the acting actor, and only if
        /// it passes item_test.
        /// </summary>
        public static IEnumerable<Game_Battler> item_target_list(Game_Party party,
                Game_BaseItem selected_item, Game_Actor actor) {
            if (selected_item != null) {
                Game_Player player = GameLogic.players[party.player_index];
                Rpg.UsableItem usable_item = selected_item.@object as Rpg.UsableItem;
                if (!usable_item.for_friend) {
                    yield break;
                }

                if (usable_item.for_user) {
                    if (actor.item_test(actor, selected_item.@object as Rpg.UsableItem, false)) {
                        yield return actor;
                    }

                } else {
                    // Other candidates come, in order, from every player this player may interact
                    // with, then the acting actor, then the rest of its own party. Null members,
                    // members in battle and members failing item_test are dropped.
                    IEnumerable<Game_Actor> other_players_actors = player.interaction_allowed_players.SelectMany(pl_index => GameLogic.players[pl_index].party.battle_actors).Select(id => GameLogic.actors[id]);
                    List<Game_Battler> party_members = other_players_actors.Concat(new Game_Actor[] { actor }).Concat(from x in party.battle_members
                                                                                                                      where x != actor
                                                                                                                      select x).ToList();
                    foreach (Game_Battler a in party_members) {
                        if (a != null && a.in_battle == false && a.item_test(actor, selected_item.@object as Rpg.UsableItem, false)) {
                            yield return a;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when an item is given and the actor's player allows interaction
        /// between players. The item's contents are not examined.
        /// </summary>
        public static bool has_active_item_target_players(Game_BaseItem selected_item, Game_Actor actor) {
            if (selected_item == null) {
                return false;
            }

            Game_Player player = GameLogic.players[actor.player_index];
            if (!player.is_players_interaction_allowed) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// While waiting, only :ok and a wrapped :cancel remain. The wrapper runs cancel_handler
        /// first and then the original cancel handler. The current handlers must contain both keys,
        /// or the lookup throws. A second call before end_wait_animation would save the reduced set
        /// in place of the full one.
        /// </summary>
        public void start_wait_animation(Action cancel_handler) {
            saved_handler = handler;
            handler = new Dictionary<string, Action>();
            handler.Add(":ok", saved_handler[":ok"]);
            handler.Add(":cancel", delegate () {
                cancel_handler();
                saved_handler[":cancel"]();
            });
            waiting_for_animation = true;
        }

        /// <summary>
        /// Drops the reference to the saved handlers so they are not kept past disposal.
        /// </summary>
        public override void dispose() {
            base.dispose();
            saved_handler = null;
        }

        /// <summary>
        /// The restored set must contain :selection, which runs right after the full handler set is
        /// restored.
        /// </summary>
        public void end_wait_animation() {
            if (!waiting_for_animation) {
                return;
            }

            waiting_for_animation = false;
            handler = saved_handler;
            handler[":selection"]();
            saved_handler = null;
        }

        /// <summary>
        /// Every option occupies a full-width row in a single column.
        /// </summary>
        internal override int col_max { get { return 1; } }
    }
}
