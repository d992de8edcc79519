/*
 * Holds per-session scratch state shared across the game. This includes per-player refresh and
 * mode flags in arrays sized to the maximum player count and indexed by player index, and queues
 * of acquired recipes, instant messages and reserved events. A map from condition codes to event
 * ids lets a condition change refresh those map events. The reserve_* methods add to the event
 * queue, while requeue_event, dequeue_map_events_from_id and swap_players adjust it. Static
 * helpers read sale lines from a shared text block.
 */
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using static PELRILOR.Rpg.EventTemplate;
using static PELRILOR.Rpg.EventTemplate.Page;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public class Game_Temp
    {
        /// <summary>
        /// Skip timer converted from milliseconds to ticks at 60 per second; 500 ms gives 0.5 * 60
        /// = 30.
        /// </summary>
        public int skippable_max_value = (int)((ApplicationSettings.skip_timer_milliseconds / 1000f) * 60);
        public int tapestry_added_height_to_check = 2;
        public bool window_loot_state_changed = true;


        public int fade_type = 0;

        public Game_BaseItem last_completed_recipe = null;

        public int last_selected_recipe = 0;
        public int last_selected_category = 0;

        public bool someone_change_tracking = false;
        public bool someone_add_remove_item_tracked;
        public bool[] track_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public bool bypass_size_changed = false;
        public bool[] in_inventory = new bool[MultiplayerSettings.maxPlayers];
        public bool[] additional_inventories_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public bool[] quick_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public bool[] favorite_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public bool[] orderparty_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public bool[] quick_window_visible = new bool[MultiplayerSettings.maxPlayers];
        public bool[] battlestatus_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
        public int[] skippable_counter = new int[MultiplayerSettings.maxPlayers];
        public bool[] battlestatus_show_mp = new bool[MultiplayerSettings.maxPlayers];
        public bool expgain_needs_update = true;

        public bool[] skippable_changed = new bool[MultiplayerSettings.maxPlayers];
        public bool gui_visibility_changed = false;
        public bool[] building_mode = new bool[MultiplayerSettings.maxPlayers];
        public bool[] start_building = new bool[MultiplayerSettings.maxPlayers];
        public bool building_changed = false;
        public const int building_num_elements_in_line = 12;


         public Queue<Tuple<int, Game_BaseItem>> recipe_aquired = new Queue<Tuple<int, Game_BaseItem>>();

        public Queue<Game_InstantMessage> instant_messages_queue = new Queue<Game_InstantMessage>();

        /// <summary>
        /// Used to fadeout when trasferring to a new scene and remove the intermediate scene from screen.
        /// after the fadeout we ensure we remove the intermediate scene from the scene stack, and we continue with
        /// the fadein of the new scene
        /// </summary>
        public bool fadout_on_new_map_scene = false;

        /// <summary>
        /// Static, so all instances share it and initialize does not reset it.
        /// </summary>
        public static HashSet<int> dirty_update_sprites = new HashSet<int>();
        public HashSet<int> sprite_light_changed = new HashSet<int>();
        public HashSet<int> sprite_water_changed = new HashSet<int>();

        /// <summary>
        /// Only the array is allocated; each player's list slot starts null.
        /// </summary>
        public List<Game_ProgressParameter>[] parametricParams = new List<Game_ProgressParameter>[MultiplayerSettings.maxPlayers];

        public bool cassa_presente = false;

        public List<int[]> tracked_variables = new List<int[]>();
        public List<int[]> tracked_switches = new List<int[]>();


        public bool win_battle = false;
        public bool activate_mode_craft_all = false;
        public Queue<EventReservation> reserved_events = new Queue<EventReservation>();


        public static string info_saleDD;
        /// <summary>
        /// Created on the first Subscribe_Event call; until then on_change and Unsubscribe_Event do
        /// nothing.
        /// </summary>
        SDictionary<ConditionCode, List<int>> subscribed_event_ids;
        public int cartography_pin_filter;
        public bool save_game_fireplace_requested = false;

        public int autosave_minutes_passed = 0;
        public bool player_requester_restart = false;
        public bool recovery_message_shown = false;
        public bool daynight_clock_need_refresh = false;
        public int playing_battle_music;
        public int playing_fishing_music;
        /// <summary>
        /// Used to store the actual bgm before the battle music starts playing
        /// </summary>
        public BGM map_bgm = null;
        internal int event_id_for_lockey;
        public double map_cartography_zoom = 2;
        /// <summary>
        /// Null until make_super_party fills it.
        /// </summary>
        public List<int> super_party;
        internal bool daynight_weather_need_refresh = false;
        internal HashSet<ulong> item_shown = new HashSet<ulong>();
        public bool party_order_dirty = true;
        public bool is_refreshing_game_map = false;
        public bool virtual_placing_started = false;
        /// <summary>
        /// Static, and not cleared by initialize.
        /// </summary>
        public static Window[] player_blocking_windows = new Window[MultiplayerSettings.maxPlayers];

        public Game_Temp()
        {
            initialize();
        }

        /// <summary>
        /// Reallocates the per-player arrays, the message and recipe queues and the sprite sets,
        /// and sets up the vocabulary when none is loaded. Fields it does not touch keep their
        /// values, such as tracked_variables, tracked_switches, subscribed_event_ids and the static
        /// members.
        /// </summary>
        public void initialize()
        {
            track_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            in_inventory = new bool[MultiplayerSettings.maxPlayers];
            additional_inventories_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            quick_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            favorite_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            orderparty_window_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            quick_window_visible = new bool[MultiplayerSettings.maxPlayers];
            battlestatus_needs_refresh = new bool[MultiplayerSettings.maxPlayers];
            skippable_counter = new int[MultiplayerSettings.maxPlayers];
            battlestatus_show_mp = new bool[MultiplayerSettings.maxPlayers];
            skippable_changed = new bool[MultiplayerSettings.maxPlayers];
            building_mode = new bool[MultiplayerSettings.maxPlayers];
            start_building = new bool[MultiplayerSettings.maxPlayers];

            expgain_needs_update = true;
            recipe_aquired = new Queue<Tuple<int, Game_BaseItem>>();
            instant_messages_queue = new Queue<Game_InstantMessage>();
            sprite_light_changed = new HashSet<int>();
            sprite_water_changed = new HashSet<int>();
            // The reservation queue is emptied in place rather than replaced.
            reserved_events.Clear();

            fade_type = 0;
            if (PELRILOR.Rpg.DataBase.system.terms.vocab.Count == 0)
            {
                PELRILOR.Rpg.Vocab.setup();
            }
        }


        /// <summary>
        /// A negative origin island or map id means the current one. A non-positive event_id is
        /// stored as 0, so an event_id of -2 queues map event id 0.
        /// </summary>
        public void reserve_common_event(int player_index, int common_event_id, int event_id = 0, int origin_island_id = -1, int origin_map_id = -1)
        {
            if (origin_island_id < 0)
                origin_island_id = GameLogic.island.island_id;
            if (origin_map_id < 0)
                origin_map_id = GameLogic.map.map_id;
            if (event_id > 0)
                reserved_events.Enqueue(new EventReservation(player_index, common_event_id, event_id, origin_island_id, origin_map_id));
            else
                reserved_events.Enqueue(new EventReservation(player_index, common_event_id, 0, origin_island_id, origin_map_id));
        }

        /// <summary>
        /// Stores common_event_id 0, the marker that commonevent_reserved and
        /// dequeue_map_events_from_id use to tell map-event reservations apart.
        /// </summary>
        public void reserve_map_event(int player_index, int map_event_id, int origin_island_id = -1, int origin_map_id = -1)
        {
            if (origin_island_id < 0)
                origin_island_id = GameLogic.island.island_id;
            if (origin_map_id < 0)
                origin_map_id = GameLogic.map.map_id;
            reserved_events.Enqueue(new EventReservation(player_index, 0, map_event_id, origin_island_id, origin_map_id));
        }

        public bool event_reserved { get { return reserved_events.Count > 0; } }
        /// <summary>
        /// True when any queued reservation has a positive common event id; a queue holding only
        /// map events gives false.
        /// </summary>
        public bool commonevent_reserved
        {
            get
            {
                if (reserved_events.Count == 0)
                    return false;
                foreach (var evr in reserved_events)
                {
                    if (evr.common_event_id > 0)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The shared flag takes the value from the last call, whichever player it was for.
        /// </summary>
        public void player_tracking_change(int player_index, bool change = true)
        {
            someone_change_tracking = change;
            track_window_needs_refresh[player_index] = change;
        }

        /// <summary>
        /// Schedules a map refresh for every event id subscribed to this condition code, in
        /// subscription order.
        /// </summary>
        public void on_change(ConditionCode code_id)
        {
            if (subscribed_event_ids == null)
                return;

            List<int> inner = null;
            if (subscribed_event_ids.TryGetValue(code_id, out inner))
            {
                foreach (var v in inner)
                    GameLogic.map.schedule_event_refresh(v);
            }
        }
        public void Subscribe_Event(ConditionCode code_id, int event_id)
        {
            if (subscribed_event_ids == null)
                subscribed_event_ids = new SDictionary<ConditionCode, List<int>>();
            Subscribe_Id(code_id, event_id);
        }

        /// <summary>
        /// Duplicates are kept, so an event subscribed twice is refreshed twice per change and
        /// needs two unsubscribes.
        /// </summary>
        void Subscribe_Id(ConditionCode code_id, int event_id)
        {
            List<int> inner = null;
            if (!subscribed_event_ids.TryGetValue(code_id, out inner))
            {
                inner = new List<int>();
                subscribed_event_ids.Add(code_id, inner);
            }
            inner.Add(event_id);
        }

        public void Unsubscribe_Event(ConditionCode code_id, int event_id)
        {
            if (subscribed_event_ids == null)
                return;

            Unsubscribe_Id(code_id, event_id);
        }

        void Unsubscribe_Id(ConditionCode code_id, int event_id)
        {
            List<int> inner = null;
            if (!subscribed_event_ids.TryGetValue(code_id, out inner))
                return;
            // Removes only the first matching entry; lists that become empty stay in the
            // dictionary.
            inner.Remove(event_id);
        }

        /// <summary>
        /// Puts the reservation at the back of the queue, behind anything already waiting.
        /// </summary>
        internal void requeue_event(EventReservation reservation)
        {
            reserved_events.Enqueue(reservation);
        }

        /// <summary>
        /// Drops map-event reservations (common id 0) for this event id, keeping order and every
        /// other entry. The first scan avoids rebuilding the queue when nothing matches. The
        /// rebuild replaces the queue object, so references to the old queue no longer see changes.
        /// </summary>
        internal void dequeue_map_events_from_id(int map_event_id)
        {

            bool found = false;
            foreach (var item in reserved_events)
            {
                if (item.common_event_id == 0 && item.map_event_id == map_event_id)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                reserved_events = new Queue<EventReservation>( reserved_events.Where((evr) =>  evr.common_event_id != 0 || evr.map_event_id != map_event_id));
            }


        }

        /// <summary>
        /// Exchanges the two indexes in every reservation; the else branch stops an entry changed
        /// from A to B from being switched back. Passing the same index twice leaves entries
        /// unchanged.
        /// </summary>
        public void swap_players(int index_A, int index_B)
        {
            foreach (var item in reserved_events)
            {
                if (item.player_index == index_A)
                {
                    item.player_index = index_B;
                }
                else if (item.player_index == index_B)
                {
                    item.player_index = index_A;
                }
            }
        }

        public void reduce_player_count(int playerCount)
        {
        }


        /// <summary>
        /// Lists the invoking player's actor ids above zero first, then those of every other
        /// non-null player in GameLogic.players order; duplicates are not removed.
        /// </summary>
        internal void make_super_party(Game_Player invoking_player)
        {
            super_party = new List<int>();
            super_party.AddRange(invoking_player.party.actors.Where(a => a > 0));

            foreach (Game_Player gp in GameLogic.players)
            {
                if (gp == null || gp == invoking_player)
                    continue;

                super_party.AddRange(gp.party.actors.Where(a => a > 0));
            }
        }

        /// <summary>
        /// Reads line DD of info_saleDD as comma-separated columns: columns 1 and 2 are start and
        /// end times parsed with the invariant culture, and column 3 is the integer returned. It
        /// returns that integer only while the current local time is within the range, ends
        /// included. Empty text or a time outside the range gives 0. An index past the last line or
        /// unparsable columns throw.
        /// </summary>
        public static int get_sale_for(int DD)
        {
            if (string.IsNullOrEmpty(info_saleDD))
                return 0;

            var lines = info_saleDD.Split('\n');
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var coldata = lines[DD].Split(',');
            var datestart = DateTime.Parse(coldata[1].Trim(), ci);
            var dateend = DateTime.Parse(coldata[2].Trim(), ci);
            var curdate = DateTime.Now;
            if (datestart <= curdate && dateend >= curdate)
            {
                return int.Parse(coldata[3].Trim());
            }

            return 0;
        }

        public static int get_indexforDlc(string dlc_name)
        {
            if (string.IsNullOrEmpty(info_saleDD))
                return 0;

            var lines = info_saleDD.Split('\n');
            for (int i = 3; i < lines.Length; i++)
            {
                var coldata = lines[i].Split(',');
                if (dlc_name == coldata[0])
                    return i;
            }

            throw new Exception("dlc not found!");
        }
    }
}
