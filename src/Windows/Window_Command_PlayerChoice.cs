/*
 * A single-column command window listing choices about other players, built from three parallel
 * lists: option texts, enabled flags and a map from option position to target players. The static
 * helpers produce such data. cancreate_request_target_player_string builds craft-order options
 * toward other players, item_target_list yields the actors an item may be used on, and
 * has_active_item_target_players checks whether interaction is allowed at all. setup swaps in new
 * lists and rebuilds the contents while keeping the cursor in range. start_wait_animation replaces
 * the handler table, and end_wait_animation restores it.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using System.Collections.Generic;
using System.Linq;
using static PELRILOR.Rpg.DataBase;
using System;

namespace PELRILOR.Windows
{
    public class Window_Command_PlayerChoice : Window_Command
    {
        /// <summary>
        /// When set, the constructor applies the multiplayer opacity.
        /// </summary>
        bool ridotta;

        internal override int col_max
        {
            get
            {
                return 1;
            }
        }

        public List<string> options_list;
        public Game_BaseItem activation_item;
        public int count;
        public List<bool> enabled_list;

        public Inventory_Command mode;
        /// <summary>
        /// Keyed by option position, so key i holds the players that the i-th option targets.
        /// </summary>
        public Dictionary<int, List<Game_Player>> target_list = new Dictionary<int, List<Game_Player>>();
        /// <summary>
        /// Holds the original handler table while a wait animation runs; null otherwise.
        /// </summary>
        Dictionary<string, Action> saved_handler;
        bool waiting_for_animation;

        public bool target_mode;

        public Window_Command_PlayerChoice(
            int player_index,
            bool versione_ridotta,
            Game_BaseItem selected_item,
            int count,
            List<string> commands,
            Dictionary<int, List<Game_Player>> targets,
            List<bool> enableds,
            int x, int y, int width)
        {
            this.count = count;
            activation_item = selected_item;
            this.player_index = player_index;
            ridotta = versione_ridotta;
            options_list = commands;
            target_list = targets;
            enabled_list = enableds;

            this.x = x;
            this.y = y;
            this.width = width;
            // Height fits one row per option.
            height = fitting_height(options_list.Count);
            can_close_touching_outside = true;

            if (ridotta)
                set_multiplayer_opacity();

            // Lays the window out with the x, y, width and height assigned just above.
            initialize();
        }

        /// <summary>
        /// Replaces all three lists and rebuilds. options_change reports whether the cursor had to
        /// be pulled back because the list shrank; for example, index 3 with 2 new options becomes
        /// 1.
        /// </summary>
        public void setup(List<string> options, Dictionary<int, List<Game_Player>> targets, List<bool> enableds, out bool options_change)
        {
            options_change = false;
            this.options_list = options;
            target_list = targets;
            enabled_list = enableds;
            make_command_list();
            height = fitting_height(options_list.Count);
            update_padding();
            create_contents();
            refresh();

            if (index >= options.Count)
            {
                options_change = true;
                index = options.Count - 1;
            }
        }

        /// <summary>
        /// Starts closed (openness 0) with the first row selected.
        /// </summary>
        public void initialize()
        {
            make_command_list();
            initialize(x, y, width, height);
            select(0);
            refresh();
            openness = 0;
        }

        internal override void make_command_list()
        {
            if (options_list == null)
                return;

            clear_command_list();
            foreach (var item in options_list)
                add_command(item, item);
        }

        public override void show()
        {
            // Restores the previous selection before redrawing and opening.
            select_last();
            refresh();
            base.show();
        }

        internal override void draw_item(int index)
        {
            var rect = item_rect_for_text(index);
            // Disabled options are drawn in text color 8. enabled_list must hold an entry for
            // every option.
            if (enabled_list[index])
            {
                draw_text_ex(rect.x, rect.y, options_list[index], rect.width, line_height);
            }
            else
            {
                change_color(text_color(8));
                draw_text_ex(rect.x, rect.y, options_list[index], rect.width, line_height);
            }
        }

        public override void hide()
        {
            base.hide();
        }

        /// <summary>
        /// Adds one option per other player who has a recipe for the item, and returns whether any
        /// was found. A player qualifies in any of three cases: they track nothing, the extra order
        /// would not push them over the line limit, or they already track the same item.
        /// </summary>
        public static bool cancreate_request_target_player_string(Game_BaseItem selected_item, Game_Player base_player, out List<string> options, out Dictionary<int, List<Game_Player>> targets, out List<bool> enableds)
        {
            options = new List<string>();
            targets = new Dictionary<int, List<Game_Player>>();
            enableds = new List<bool>();
            foreach (var player in GameLogic.players)
            {
                if (player.player_index != base_player.player_index)
                {
                    var tracked_orders = new List<Game_Player.Tracked_item>();
                    if (player.tracked_Items != null)
                        tracked_orders.AddRange(player.tracked_Items);

                    // Collects orders in other players' tracked lists whose
                    // player_that_order_index equals this player's index; they count toward the
                    // line limit.
                    var otherOrders = (from x in GameLogic.players where x != player && x.tracked_Items != null
                                  from y in x.tracked_Items
                                  where y.player_that_order_index == player.player_index select y).ToList();
                    // The candidate order goes only into the copy, to test the limit;
                    // player.tracked_Items itself is not changed.
                    tracked_orders.Add(new Game_Player.Tracked_item(selected_item, 1, base_player.id));

                    if (player.party.has_recipe_for(selected_item.@object))
                    {
                        if (player.tracked_Items == null || !Window_TrackEdit.over_max_lines(tracked_orders, otherOrders) || player.tracked_Items.Any(x => x.item._item_id == selected_item._item_id && x.item._class == selected_item._class))
                        {
                            string icons = "";
                            // The option text begins with one icon escape per battle actor of the
                            // target player, so two actors give two \I[n] codes.
                            foreach (var actorid in player.party.battle_actors)
                                icons += $"\\I[{GameLogic.actors[actorid].actor.icon_index}] ";

                            options.Add(string.Format((string)DataBase.system.terms.commands["command_craft_orderto_format1"].name, icons, selected_item.GetIconTextEx()));
                            // Keys are the position of the option just added, so they match
                            // option positions.
                            targets.Add(options.Count - 1, new List<Game_Player> { player });
                            enableds.Add(true);
                        }
                    }
                }
            }
            return targets.Count > 0;
        }

        /// <summary>
        /// Runs lazily, only when enumerated, and yields nothing for a null item or one not meant
        /// for friends. A for-user item yields only the acting actor, and only if item_test passes.
        /// Otherwise the candidates are, in order: the battle actors of every player this party's
        /// player may interact with, then the actor, then the rest of the party. Each candidate is
        /// yielded when item_test passes, and null entries are skipped.
        /// </summary>
        public static IEnumerable<Game_Battler> item_target_list(Game_Party party, Game_BaseItem selected_item, Game_Actor actor)
        {
            if (selected_item != null)
            {
                var b = GameLogic.players[party.player_index];
                var item = selected_item.@object as UsableItem;
                if (!item.for_friend)
                    yield break;

                if (item.for_user)
                {
                    if (actor.item_test(actor, (UsableItem)selected_item.@object))
                        yield return actor;
                }
                else
                {
                    var si = b.interaction_allowed_players.SelectMany(player_index => GameLogic.players[player_index].party.battle_actors).Select(id => GameLogic.actors[id]);
                    var members = si.Concat(new[] { actor })
                    .Concat(party.members.Where(x => x != actor))
                    .ToList();
                    foreach (var member in members)
                    {
                        if (member != null)
                            if (member.item_test(actor, (UsableItem)selected_item.@object))
                                yield return member;
                    }
                }
            }
        }

        /// <summary>
        /// Checks only that an item is selected and that the actor's player allows interaction; it
        /// does not enumerate targets.
        /// </summary>
        public static bool has_active_item_target_players(
            Game_BaseItem selected_item,
            Game_Actor actor)
        {
            if (selected_item == null)
                return false;

            Game_Player player = GameLogic.players[actor.player_index];
            if (player.is_players_interaction_allowed == false)
                return false;

            return true;
        }

        /// <summary>
        /// While waiting, only :ok and :cancel are handled. Cancel runs cancel_handler first and
        /// then the original cancel handler. The current table must contain both symbols.
        /// </summary>
        public void start_wait_animation(Action cancel_handler)
        {
            saved_handler = handler;
            handler = new Dictionary<string, Action>();
            handler.Add(":ok", saved_handler[":ok"]);
            handler.Add(":cancel", () =>
            {
                cancel_handler.Invoke();
                saved_handler[":cancel"]();
            });
            waiting_for_animation = true;
        }

        public override void dispose()
        {
            base.dispose();
            saved_handler = null;
        }

        /// <summary>
        /// Restores the saved table and calls its :selection handler once. It returns immediately
        /// when no wait is active, so a repeated call does nothing.
        /// </summary>
        public void end_wait_animation()
        {
            if (!waiting_for_animation)
                return;

            waiting_for_animation = false;
            handler = saved_handler;
            handler[":selection"]();
            saved_handler = null;
        }
    }
}
