/*
 * Keeps the running game's shared state in static fields and provides the operations that connect
 * those fields. It caches item, weapon and armor objects, keyed either by database id or by a
 * crafting combined id, and rebuilds any entry whose invalid flag is set. It resolves which switch
 * or variable set a script command targets: global, island, event, party or a filtered group of
 * events. New-game and load hooks copy mode switches into static flags, sync DLC, seasonal and
 * platform switches, and apply options. In random-world mode it lays islands out on the world map
 * by widening a search square and nudging overlaps apart, and retries with a bigger map when a
 * pass fails.
 */
using System;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Array = System.Array;
using StringBuilder = System.Text.StringBuilder;
using Console = PELRILOR.Base.MyDebug;
using System.Collections.Generic;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Game
{
    /// <summary>
    /// Everything is static and process-wide. Most fields stay null until a game is started or
    /// loaded, and destroy puts many of them back to null.
    /// </summary>
    public static class GameLogic
    {
        public static Game_DebugInfo debug;
        public static Game_Screen screen;
        public static Game_World world;
        public static Game_Island island;
        public static Game_Map map;
        public static Game_AINavMesh aimesh;
        public static Game_Tileset tileset;
        /// <summary>
        /// Indexed by player index. get_appropriate_battlemanager and battlemanager_swap read each
        /// party's reinforcement_player_index and player_index from this array.
        /// </summary>
        public static Game_Party[] parties;
        public static Game_Options options;
        public static Game_Troop[] troops;

        public static Game_Temp temp;
        public static Game_Message[] messages;
        /// <summary>
        /// Indexed by the same player index used by parties and battlemanagers. Slot 0 is read
        /// directly by refresh_touch_screen_limits.
        /// </summary>
        public static Game_Player[] players;

        public static Game_Actors actors;
        public static Game_System system;
        public static Game_Timer timer;
        public static Game_EventScheduler event_scheduler;
        public static Game_Variables variables;
        public static Game_Switches switches;
        public static Game_Strings strings;
        public static Game_Quests quests;
        public static Game_Achievements achievements;
        public static Game_Statistics[] statistics;

        /// <summary>
        /// This one dictionary holds two kinds of key: plain database ids for simple items, and
        /// Crafting combined ids for crafted and preconfigured items. An entry whose invalid flag
        /// is true is treated as missing and replaced on the next request.
        /// </summary>
        private static Dictionary<ulong, Game_BaseItem> implementedItems;
        private static Dictionary<ulong, Game_BaseItem> implementedWeapons;
        private static Dictionary<ulong, Game_BaseItem> implementedArmors;

        static internal DateTime game_start_datetime;

        /// <summary>
        /// Has one slot per possible player. A party with a non-negative reinforcement_player_index
        /// uses the manager in that other player's slot instead of its own.
        /// </summary>
        public static BattleManager[] battlemanagers;

        public static PlayerInfo playerInfo;
        /// <summary>
        /// The static constructor sets every slot to -1.
        /// </summary>
        public static int[] players_choosen_pg;

        public static EditorPreferences editor_preferences;

        /// <summary>
        /// Its x coordinate sets where the touch-control limit begins when the quick bar is
        /// vertical (see refresh_touch_screen_limits).
        /// </summary>
        public static Rect rectangle_quick;

        public static PlatformServiceProvider_Base serviceprovider;
        /// <summary>
        /// These mode flags are copies of switches 131 to 135 and 128. The refresh_Is* methods
        /// write them, and crafting, durability and loading code reads them instead of reading the
        /// switches again.
        /// </summary>
        public static bool IsSurvivalMode;
        public static bool IsUnbreakableMode;
        public static bool IsIronNerdMode;
        public static bool IsRandomicityMode;
        public static bool IsClassicMode;
        public static bool IsDemo;

        public const string gui_daynight_bar_name = "gui_barra";
        public const string gui_daynight_quickbar_name = "gui_quickbar";
        public const string gui_building_panel_filename = "gui_panel_building";
        public const string gui_battleline = "gui_classic_battleline";
        public const string completion_panel_name = "gui_completion_panel";

        /// <summary>
        /// Runs once per process. Only debug, options, the three item caches, the battle manager
        /// array, a placeholder playerInfo and the chosen-pg slots get created here; every other
        /// field waits for game setup.
        /// </summary>
        static GameLogic()
        {
            debug = new Game_DebugInfo();
            options = new Game_Options();
            implementedItems = new Dictionary<ulong, Game_BaseItem>();
            implementedWeapons = new Dictionary<ulong, Game_BaseItem>();
            implementedArmors = new Dictionary<ulong, Game_BaseItem>();
            battlemanagers = new BattleManager[MultiplayerSettings.maxPlayers];
            playerInfo = new PlayerInfo() { name = "DebugStarted" };
            players_choosen_pg = new int[MultiplayerSettings.maxPlayers];
            for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
            {
                players_choosen_pg[i] = -1;
            }
        }

        /// <summary>
        /// Resets the main game objects to null. ClearLanguageCache runs after actors is already
        /// null, so its per-actor pass is skipped. ClearPreconfCache then marks every cached item
        /// invalid and empties the three dictionaries. Some fields are not touched here, such as
        /// battlemanagers, players_choosen_pg, playerInfo, aimesh, screen, options flags and
        /// achievements. The static constructor does not run again, so debug stays null afterwards.
        /// </summary>
        public static void destroy()
        {
            actors = null;
            messages = null;
            parties = null;
            players = null;
            troops = null;
            statistics = null;
            switches = null;
            variables = null;
            temp = null;
            system = null;
            timer = null;
            world = null;
            island = null;
            map = null;
            tileset = null;
            event_scheduler = null;
            strings = null;
            quests = null;
            debug = null;

            ClearLanguageCache();
            ClearPreconfCache();

            // options is cleared last, after both cache passes.
            options = null;
        }

        /// <summary>
        /// Any index past the end of the preconfigured table gets a default CraftedProperties built
        /// from Crafting.deafult_combined_id. Every out-of-range id therefore shares a single
        /// cached default item.
        /// </summary>
        public static Game_BaseItem implementPreconfItem(int preconf_id)
        {
            Game_BaseItem item = null;

            CraftedProperties cr_props = null;
            if (preconf_id < DataBase.system.preconfigured_items.Length)
                cr_props = DataBase.system.preconfigured_items[preconf_id];
            else
                cr_props = new CraftedProperties(ItemType.item, Crafting.deafult_combined_id);
            // The cached object is reused unless it is missing or flagged invalid. In either of
            // those cases a new Game_BaseItem replaces the entry under the same combined id.
            if (!implementedItems.TryGetValue(cr_props.combined_id, out item) || item.invalid)
            {
                item = new Game_BaseItem(cr_props);
                implementedItems[cr_props.combined_id] = item;
            }
            return item;
        }

        /// <summary>
        /// Ids above 10000 are sent to the preconfigured table. For example, id 10003 becomes
        /// preconfigured item 3. Id 10000 and below use DataBase.get_item.
        /// </summary>
        public static Game_BaseItem implementItem(int id)
        {
            Game_BaseItem item = null;

            if (id > 10000)
            {
                return implementPreconfItem(id - 10000);
            }

            // The plain id is cast to ulong and used as the key in the same dictionary that holds
            // combined ids. A crafted entry whose combined id equals a plain id would share that
            // slot.
            if (!implementedItems.TryGetValue((ulong)id, out item) || item.invalid)
            {
                item = new Game_BaseItem(DataBase.get_item(id));
                implementedItems[(ulong)id] = item;
            }
            return item;
        }

        /// <summary>
        /// Works like implementPreconfItem but uses the weapon table and cache. It can also return
        /// a damaged copy instead of the shared object.
        /// </summary>
        public static Game_BaseItem implementPreconfWeapon(int preconf_id)
        {
            Game_BaseItem item = null;
            CraftedProperties cr_props = null;
            if (preconf_id < DataBase.system.preconfigured_weapons.Length)
                cr_props = DataBase.system.preconfigured_weapons[preconf_id];
            else
                cr_props = new CraftedProperties(ItemType.weapon, Crafting.deafult_combined_id);
            if (!implementedWeapons.TryGetValue(cr_props.combined_id, out item) || item.invalid)
                {
                item = new Game_BaseItem(cr_props);
                implementedWeapons[cr_props.combined_id] = item;
            }
            // A partial durability (strictly between 0 and 1000 permille) outside unbreakable mode
            // gives a separate instance from make_instance, and that instance's durability is
            // scaled. For example, 250 permille with max_durability 80 gives 0.25 × 80 = 20. The
            // cached shared entry is not changed here. At 0 or 1000 permille, or in unbreakable
            // mode, the shared entry is returned.
            if (!IsUnbreakableMode && (cr_props.durabilty_permille > 0 && cr_props.durabilty_permille < 1000))
            {
                item = item.make_instance();
                item.durability = (cr_props.durabilty_permille / 1000f) * item.equip_object.max_durability;
            }
            return item;
        }

        /// <summary>
        /// With a vertical quick bar and more than three battle actors for player 0, virtual
        /// controls are limited to the strip from rectangle_quick.x to the render width. Otherwise
        /// the limit is 0. players must already be set, because slot 0 is indexed directly.
        /// </summary>
        public static void refresh_touch_screen_limits()
        {
            if (ApplicationSettings.VerticalQuickBar && players[0] != null && players[0].party.battle_actors.Count > 3)
            {
                InputManager.Right_limit_for_virtual_controls = GraphicSettings.render_width - rectangle_quick.x;
            }
            else
                InputManager.Right_limit_for_virtual_controls = 0;
        }

        /// <summary>
        /// Same as implementPreconfWeapon but uses the armor table and armor cache, including the
        /// scaled-durability instance.
        /// </summary>
        public static Game_BaseItem implementPreconfArmor(int preconf_id)
        {
            Game_BaseItem item = null;
            CraftedProperties cr_props = null;
            if (preconf_id < DataBase.system.preconfigured_armors.Length)
                cr_props = DataBase.system.preconfigured_armors[preconf_id];
            else
                cr_props = new CraftedProperties(ItemType.armor, Crafting.deafult_combined_id);
            if (!implementedArmors.TryGetValue(cr_props.combined_id, out item) || item.invalid)
            {
                item = new Game_BaseItem(cr_props);
                implementedArmors[cr_props.combined_id] = item;
            }
            if (!IsUnbreakableMode && (cr_props.durabilty_permille > 0 && cr_props.durabilty_permille < 1000))
            {
                item = item.make_instance();
                item.durability = (cr_props.durabilty_permille / 1000f) * item.equip_object.max_durability;
            }
            return item;
        }

        /// <summary>
        /// Only two ingredient slot types matter here. A MultiplayerOnly slot fails when there is
        /// at most one player, and a Switch slot fails when global switch item.id is off. The first
        /// failing slot returns false. A recipe with no ingredients, or with only other slot types,
        /// is valid.
        /// </summary>
        public static bool is_recipe_valid(BaseItem craftable_item)
        {
            Recipe.RecipeIngredient[] recipe = craftable_item.get_recipe().ingredients;
            foreach (Recipe.RecipeIngredient item in recipe)
            {
                if (item.slot_type == Recipe.RecipeSlotType.MultiplayerOnly)
                {
                    if (players.Length <= 1)
                        return false;
                }
                if (item.slot_type == Recipe.RecipeSlotType.Switch)
                {
                    if (!switches[item.id])
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An absent or empty variable-ingredient list means the plain recipe object, cached by its
        /// database id. Otherwise the item is crafted and cached by the combined id built from the
        /// recipe id and its ingredients.
        /// </summary>
        public static Game_BaseItem implementCrafting(BaseItem selected_recipe_item, int[] variable_ingredients)
        {
            if (variable_ingredients == null || variable_ingredients.Length == 0)
            {
                return ImplementSimpleRecipe(selected_recipe_item);
            }
            return ImplementCompleteRecipe(selected_recipe_item, variable_ingredients);
        }

        /// <summary>
        /// The runtime type of the recipe object decides which cache is used: Item, then Armor,
        /// then Weapon. If the object matches none of the three, the method returns null.
        /// </summary>
        private static Game_BaseItem ImplementSimpleRecipe(BaseItem selected_recipe_item)
        {
            Game_BaseItem item = null;
            if (selected_recipe_item is Item)
            {
                if (!implementedItems.TryGetValue((ulong)selected_recipe_item.id, out item) || item.invalid)
                {
                    item = new Game_BaseItem(selected_recipe_item);
                    implementedItems[(ulong)selected_recipe_item.id] = item;
                }
            }
            else if (selected_recipe_item is Armor)
            {
                if (!implementedArmors.TryGetValue((ulong)selected_recipe_item.id, out item) || item.invalid)
                {
                    item = new Game_BaseItem(selected_recipe_item);
                    implementedArmors[(ulong)selected_recipe_item.id] = item;
                }
            }
            else if (selected_recipe_item is Weapon)
            {
                if (!implementedWeapons.TryGetValue((ulong)selected_recipe_item.id, out item) || item.invalid)
                {
                    item = new Game_BaseItem(selected_recipe_item);
                    implementedWeapons[(ulong)selected_recipe_item.id] = item;
                }
            }

            return item;
        }

        /// <summary>
        /// Clean these up on language change.
        /// </summary>
        public static void ClearLanguageCache()
        {
            // Clears GameCache first, then the per-object caches, so no text built for the old
            // language stays in use. Entries stay in the dictionaries; only their caches are
            // cleared. Compare ClearPreconfCache, which also removes and invalidates them.
            GameCache.Clear();
            foreach (var item in implementedArmors)
            {
                item.Value.clear_cache();
            }
            foreach (var item in implementedWeapons)
            {
                item.Value.clear_cache();
            }
            foreach (var item in implementedItems)
            {
                item.Value.clear_cache();
            }

            // DataBase.system may not be loaded yet, for example during shutdown or before data is
            // read. The preconfigured tables are only walked when it exists.
            if (DataBase.system != null)
            {
                foreach (var item in DataBase.system.preconfigured_armors)
                {
                    item.clear_cache();
                }
                foreach (var item in DataBase.system.preconfigured_items)
                {
                    item.clear_cache();
                }
                foreach (var item in DataBase.system.preconfigured_weapons)
                {
                    item.clear_cache();
                }
            }

            if (actors != null)
            {
                foreach (var item in actors._data.Values)
                {
                    if (item != null)
                    {
                        // Inventory entries are cleared only when is_istance is true. Besides the
                        // inventory, this covers the equipped battle weapon, old_weapon, and both
                        // favorite lists, skipping null slots.
                        if (item.inventory != null)
                            foreach (var i in item.inventory.nonnull_inventory)
                            {
                                if (i.is_istance)
                                    i.clear_cache();
                            }
                        if (item.battle_weapon != null)
                        {
                            item.battle_weapon.clear_cache();
                            // Writes the weapon's ToString to the General debug log after clearing
                            // its cache.
                            Console.WriteLine(item.battle_weapon.ToString(), Console.LogFlags.General);
                        }
                        if (item.old_weapon != null)
                            item.old_weapon.clear_cache();
                        if (item.favorite_items != null)
                        {
                            foreach (var i in item.favorite_items)
                            {
                                if (i != null)
                                    i.clear_cache();
                            }
                        }
                        if (item.sub_favorite_items != null)
                        {
                            foreach (var i in item.sub_favorite_items)
                            {
                                if (i != null)
                                    i.clear_cache();
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Each cached object is flagged invalid before the dictionaries are emptied. Any object
        /// still referenced elsewhere therefore has invalid = true, and the next implement* call
        /// builds a fresh one. The preconfigured CraftedProperties in DataBase.system also have
        /// their caches cleared when the system data is loaded.
        /// </summary>
        public static void ClearPreconfCache()
        {
            foreach (KeyValuePair<ulong, Game_BaseItem> item in implementedArmors)
            {
                item.Value.clear_cache();
                item.Value.invalid = true;
            }
            foreach (KeyValuePair<ulong, Game_BaseItem> item in implementedWeapons)
            {
                item.Value.clear_cache();
                item.Value.invalid = true;
            }
            foreach (KeyValuePair<ulong, Game_BaseItem> item in implementedItems)
            {
                item.Value.clear_cache();
                item.Value.invalid = true;
            }
            implementedItems.Clear();
            implementedWeapons.Clear();
            implementedArmors.Clear();

            if (DataBase.system != null)
            {
                foreach (var item in DataBase.system.preconfigured_armors)
                {
                    item.clear_cache();
                }
                foreach (var item in DataBase.system.preconfigured_items)
                {
                    item.clear_cache();
                }
                foreach (var item in DataBase.system.preconfigured_weapons)
                {
                    item.clear_cache();
                }
            }
        }

        /// <summary>
        /// Returns null, nil items and instances (is_istance) unchanged. Any other item is replaced
        /// by the object that implementCrafting returns for the same recipe and variable
        /// ingredients, which is the cached shared entry.
        /// </summary>
        public static Game_BaseItem FixReferences(Game_BaseItem item)
        {
            if (item == null || item.is_nil)
                return item;
            if (item.is_istance)
                return item;
            BaseItem selected_recipe_item = null;
            int[] variable_ingredients;
            if (item.crafted_properties == null)
            {
                // An item with no crafted_properties is resolved through its own object with an
                // empty ingredient list. That sends implementCrafting down the simple, database-id
                // path.
                variable_ingredients = new int[0];
                selected_recipe_item = item.@object;
            }
            else
            {
                variable_ingredients = item.crafted_properties.variable_ingredients;

                // The recipe object is looked up in the database table that matches the crafted
                // type. Any other type leaves selected_recipe_item null and leads to the exception
                // below.
                switch (item.crafted_properties.type)
                {
                    case ItemType.item:
                        selected_recipe_item = DataBase.items[item.crafted_properties.recipe_id];
                        break;
                    case ItemType.weapon:
                        selected_recipe_item = DataBase.weapons[item.crafted_properties.recipe_id];
                        break;
                    case ItemType.armor:
                        selected_recipe_item = DataBase.armors[item.crafted_properties.recipe_id];
                        break;
                }
            }

            if (selected_recipe_item == null)
            {
                throw new NotImplementedException();
            }
            item = implementCrafting(selected_recipe_item, variable_ingredients);
            return item;
        }

        /// <summary>
        /// The cache key is Crafting.combineId of the recipe id and the variable ingredients. On a
        /// miss, a new CraftedProperties is built from the same values, so the key and the
        /// properties stay paired.
        /// </summary>
        private static Game_BaseItem ImplementCompleteRecipe(BaseItem selected_recipe_item, int[] variable_ingredients)
        {
            Game_BaseItem item = null;
            ulong combined_id = Crafting.combineId(selected_recipe_item.id, variable_ingredients);
            if (selected_recipe_item is Item)
            {
                if (!implementedItems.TryGetValue(combined_id, out item) || item.invalid)
                {
                    var crafted_properties = new CraftedProperties(ItemType.item, selected_recipe_item.id, variable_ingredients);
                    item = new Game_BaseItem(crafted_properties);
                    implementedItems[combined_id] = item;
                }
            }
            else if (selected_recipe_item is Armor)
            {
                if (!implementedArmors.TryGetValue(combined_id, out item) || item.invalid)
                {
                    var crafted_properties = new CraftedProperties(ItemType.armor, selected_recipe_item.id, variable_ingredients);
                    item = new Game_BaseItem(crafted_properties);
                    implementedArmors[combined_id] = item;
                }
            }
            else if (selected_recipe_item is Weapon)
            {
                if (!implementedWeapons.TryGetValue(combined_id, out item) || item.invalid)
                {
                    var crafted_properties = new CraftedProperties(ItemType.weapon, selected_recipe_item.id, variable_ingredients);
                    item = new Game_BaseItem(crafted_properties);
                    implementedWeapons[combined_id] = item;
                }
            }

            return item;
        }

        /// <summary>
        /// A negative reinforcement_player_index means the party uses its own manager. For example,
        /// a party at index 2 that reinforces player 0 gets battlemanagers[0].
        /// </summary>
        public static BattleManager get_appropriate_battlemanager(int player_index)
        {
            int shared_battlemanager_owner_index = parties[player_index].reinforcement_player_index;
            if (shared_battlemanager_owner_index < 0)
                shared_battlemanager_owner_index = player_index;
            return battlemanagers[shared_battlemanager_owner_index];
        }

        /// <summary>
        /// First every party that reinforced from_player_index is re-pointed to to_player_index. A
        /// party whose own index is to_player_index gets -1, because it now owns that manager. Then
        /// the two array slots are swapped and each manager is told its new slot. For example,
        /// swapping 1 into 0 turns a party reinforcing 1 into one reinforcing 0, and party 0
        /// reinforcing 1 becomes -1.
        /// </summary>
        public static void battlemanager_swap(int from_player_index, int to_player_index)
        {
            foreach (var item in parties)
            {
                if (item.reinforcement_player_index == from_player_index)
                {
                    if (item.player_index == to_player_index)
                        item.reinforcement_player_index = -1;
                    else
                        item.reinforcement_player_index = to_player_index;
                }
            }
            var bm = battlemanagers[to_player_index];
            battlemanagers[to_player_index] = battlemanagers[from_player_index];
            battlemanagers[from_player_index] = bm;
            battlemanagers[to_player_index].set_new_player_index(to_player_index);
            battlemanagers[from_player_index].set_new_player_index(from_player_index);
        }

        /// <summary>
        /// set_type chooses the scope: 0 global, 1 island, 2 one event on the current map, 3 the
        /// player's party, and any other value a filtered group of events. caller is only passed
        /// into the EventCommandException message.
        /// </summary>
        public static Game_Switches get_switch_set(object caller, int set_type, int event_id, int map_id, int island_id, int player_index)
        {
            if (set_type == 0)
                return switches;
            if (set_type == 1)
            {
                // The current island's live switches are used when the ids match. Other islands
                // use their stored Game_Island_Data.
                if (island.island_id == island_id)
                    return island.switches;
                else
                {
                    Game_Island_Data island_data = null;
                    // Data for an island that has not been visited is created from the database
                    // and stored in world.islands_data. That way, later reads and writes for the
                    // island reach the same object.
                    if (!world.islands_data.TryGetValue(island_id, out island_data))
                    {
                        var new_island = DataBase.optimized_get_island(island_id);
                        island_data = Game_Island.initialize_island_data(new_island);
                        world.islands_data[island_id] = island_data;
                    }
                    return island_data.switches;
                }
            }
            else if (set_type == 2)//Event
            {
                // Event switches are only resolved when the request names the current map and
                // island and a non-zero event id. Otherwise the method logs and returns null, so
                // callers must handle null for set_type 2.
                if (event_id != 0 && map.map_id == map_id && island.island_id == island_id)
                {
                    // When the map.events slot is empty, stored event data in gameEventData is
                    // tried first. After that, updatable_events is searched by id, and the method
                    // throws if both fail.
                    var cached_event = map.events[event_id];
                    if (cached_event == null)
                    {
                        Game_EventData data = null;

                        if (map.gameEventData.TryGetValue(event_id, out data))
                        {
                            return data.switches;
                        }
                        else
                        {
                            cached_event = map.updatable_events.FirstOrDefault(x => x.id == event_id);

                            if (cached_event == null)
                            {
                                throw new Exception("Errore (1) generato muovendomi rapidamente giù e sx dalla partenza da investigare");
                            }
                        }
                    }
                    if (cached_event == null)
                    {
                        throw new Game_Interpreter.EventCommandException(caller, string.Format("There is no event in the current island ({0},{1}) with id: {2}.", island_id, map_id, event_id));
                    }
                    else
                    {
                        // Event switch sets are created on first access, so an event that is never
                        // touched by a command gets none.
                        if (cached_event.switches == null)
                            cached_event.init_switches();
                        return cached_event.switches;
                    }
                }
                else
                {
                    Console.LogMessage(6, "The event requested {0} was not found", event_id);
                    return null;
                }
            }
            else if (set_type == 3)
            {
                return players[player_index].party.switches;
            }
            else
            {
                // Filter entries are read at set_type + 1; for example, set_type 4 reads
                // DataBase.filters[5]. Only the first matching Game_Event is used. If nothing
                // matches, a fresh Game_Switches object that belongs to no event is returned.
                var collection = map.filter_events(players[player_index], event_id, DataBase.filters[set_type + 1], true);
                var cached_event = collection.FirstOrDefault() as Game_Event;
                if (cached_event == null)
                {
                    return new Game_Switches();
                }
                if (cached_event.switches == null)
                    cached_event.init_switches();
                return cached_event.switches;
            }
        }

        /// <summary>
        /// Uses the same scopes as get_switch_set, with three differences. set_type 1 always writes
        /// the current island, whatever island_id is. An event write with event_id ≤ 0, or for
        /// another map or island, does nothing. A filtered write goes to every matching event, not
        /// only the first.
        /// </summary>
        public static void set_switch_set(object caller, int set_type, int event_id, int map_id, int island_id, int player_index, int switch_index, bool value)
        {
            if (set_type == 0)
                switches[switch_index] = value;
            else if (set_type == 1)
            {
                island.switches[switch_index] = value;
            }
            else if (set_type == 2)//Event
            {
                if (event_id > 0)
                {
                    if (map.map_id == map_id && island.island_id == island_id)
                    {
                        // The event lookup matches get_switch_set: first the live events slot,
                        // then gameEventData, then updatable_events. It throws when none of them
                        // has the id.
                        var cached_event = map.events[event_id];
                        if (cached_event == null)
                        {
                            Game_EventData data = null;

                            if (map.gameEventData.TryGetValue(event_id, out data))
                            {
                                data.switches[switch_index] = value;
                                return;
                            }
                            else
                            {
                                cached_event = map.updatable_events.FirstOrDefault(x => x.id == event_id);

                                if (cached_event == null)
                                {
                                    throw new Exception("Errore (1) generato se la ricerca fallisce");
                                }
                            }
                        }
                        if (cached_event == null)
                        {
                            throw new Game_Interpreter.EventCommandException(caller, string.Format("There is no event in the current island ({0},{1}) with id: {2}.", island_id, map_id, event_id));
                        }
                        else
                        {
                            if (cached_event.switches == null)
                                cached_event.init_switches();
                            cached_event.switches[switch_index] = value;
                        }
                    }
                }
            }
            else if (set_type == 3)
            {
                players[player_index].party.switches[switch_index] = value;
            }
            else
            {
                var collection = map.filter_events(players[player_index], event_id, DataBase.filters[set_type + 1], true);

                // Entries that are not Game_Event are skipped. Each matching event gets its switch
                // set on demand before the write.
                foreach (var item in collection)
                {
                    var evt = item as Game_Event;
                    if (evt != null)
                    {
                        if (evt.switches == null)
                            evt.init_switches();
                        evt.switches[switch_index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same scopes as get_switch_set. set_type 1 always returns the current island's
        /// variables, whatever island_id is. For events, an id of 0 ends at the final return null,
        /// and another map or island also returns null.
        /// </summary>
        public static Game_Variables get_variable_set(int set_type, int event_id, int map_id, int island_id, int player_index = 0)
        {
            if (set_type == 0)
                return variables;
            else if (set_type == 1)
            {
                return island.variables;
            }
            else if (set_type == 2)//Event
            {
                if (event_id != 0)
                {
                    if (map.map_id == map_id && island.island_id == island_id)
                    {
                        var cached_event = map.events[event_id];
                        if (cached_event == null)
                        {
                            Game_EventData data = null;

                            if (map.gameEventData.TryGetValue(event_id, out data))
                            {
                                return data.variables;
                            }
                            else
                            {
                                // As in the switch lookup, the search falls back from map.events
                                // to gameEventData and then to updatable_events, and throws when
                                // none of them has the id.
                                cached_event = map.updatable_events.FirstOrDefault(x => x.id == event_id);

                                if (cached_event == null)
                                {
                                    throw new Exception("Errore (1) generato muovendomi rapidamente giù e sx dalla partenza da investigare");
                                }
                            }
                        }

                        if (cached_event.variables == null)
                            cached_event.init_variables();
                        return cached_event.variables;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else if (set_type == 3)
            {
                return players[player_index].party.variables;
            }
            else
            {
                // A filter with no match returns a fresh Game_Variables object that belongs to no
                // event.
                var collection = map.filter_events(players[player_index], event_id, DataBase.filters[set_type + 1], true);
                var cached_event = collection.FirstOrDefault() as Game_Event;
                if (cached_event == null)
                {
                    return new Game_Variables();
                }
                if (cached_event.variables == null)
                    cached_event.init_variables();
                return cached_event.variables;
            }
            // Only reached by set_type 2 with event_id 0; every other branch returns earlier.
            return null;
        }

        /// <summary>
        /// Checks for playerInfo, DlcData and the two DLC entries up front. If one is missing, it
        /// throws NullReferenceException naming it. It then sets switches 134 and 135 before
        /// new-game setup, each requiring the DLC to be visible, installed locally and switched on
        /// in playerInfo.active_mods at index 3 or 4.
        /// </summary>
        public static void on_before_new_game_newgame()
        {
            if (playerInfo == null)
                throw new NullReferenceException("playerInfo");

            if (DlcData.data == null)
                throw new NullReferenceException("DlcData");

            var dlc3 = DlcData.data[DLC.fDLC3_RandomWorld];
            var dlc4 = DlcData.data[DLC.fDLC4_ClassicMode];

            if (dlc3 == null)
                throw new NullReferenceException("fDLC3_RandomWorld");

            if (dlc4 == null)
                throw new NullReferenceException("fDLC4_ClassicMode");

            switches[134] = dlc3.visible && dlc3.installed_locally && playerInfo.active_mods[3];
            switches[135] = dlc4.visible && dlc4.installed_locally && playerInfo.active_mods[4];
            
        }

        public static void on_after_new_game_newgame()
        {
            // Stores a fixed database version number and the running svn version in the new game's
            // system data. on_after_load_world later compares the saved version with
            // ApplicationSettings.svn_version.
            system.db_version_id_started_game = 222;
            system.svn_version_id_started_game = ApplicationSettings.svn_version;
            // The refresh actions are subscribed before switches 128 and 131 to 135 are written
            // below.
            switches.Subscribe_Action(128, refresh_IsDemo);
            switches.Subscribe_Action(131, refresh_IsSurvivalMode);
            switches.Subscribe_Action(132, refresh_IsUnbreakableMode);
            switches.Subscribe_Action(133, refresh_IsIronNerdMode);
            switches.Subscribe_Action(134, refresh_IsRandomicityMode);
            switches.Subscribe_Action(135, refresh_IsClassicMode);
            // Switch 128 is true only when the database island set is 1. Each DLC mode switch
            // needs the DLC to be visible, installed locally and enabled at the matching
            // active_mods index, 0 to 4.
            switches[128] = DataBase.island_set == 1;
            switches[131] = DlcData.data[DLC.DLC1_Survival].visible
                && DlcData.data[DLC.DLC1_Survival].installed_locally
                && playerInfo.active_mods[0];
            switches[132] = DlcData.data[DLC.fDLC1_Unbreakable].visible
                && DlcData.data[DLC.fDLC1_Unbreakable].installed_locally
                && playerInfo.active_mods[1];
            switches[133] = DlcData.data[DLC.fDLC2_IronMode].visible
                && DlcData.data[DLC.fDLC2_IronMode].installed_locally
                && playerInfo.active_mods[2];
            switches[134] = DlcData.data[DLC.fDLC3_RandomWorld].visible
                && DlcData.data[DLC.fDLC3_RandomWorld].installed_locally
                && playerInfo.active_mods[3];
            switches[135] = DlcData.data[DLC.fDLC4_ClassicMode].visible
                && DlcData.data[DLC.fDLC4_ClassicMode].installed_locally
                && playerInfo.active_mods[4];

            variables[(int)VariableIndex.PlayerDetails_index] = playerInfo.player_selected;
            // on_after_load_player calls every refresh method directly. That makes IsClassicMode
            // and the other flags match the switches just written before they are read below.
            on_after_load_player(true);
            // In classic mode every non-null actor is fully recovered before the world is set up.
            if (IsClassicMode)
            {
                foreach (var item in actors._data.Values)
                {
                    if (item != null)
                        item.recover_all();
                }
            }
            on_after_load_world();
            // In unbreakable mode, every equipped item with an equip_object is restored to its
            // max_durability after the world is loaded.
            if (IsUnbreakableMode)
            {

                foreach (var actor in actors._data)
                {
                    foreach (var item in actor.Value.equips)
                    {
                        if (item != null && item.equip_object != null)
                        {
                            item.durability = item.equip_object.max_durability;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each refresh_* method copies one switch into its static flag. They are the actions
        /// subscribed to switches 128 and 131 to 135.
        /// </summary>
        private static void refresh_IsClassicMode()
        {
            IsClassicMode = switches[135];
        }

        private static void refresh_IsRandomicityMode()
        {
            IsRandomicityMode = switches[134];
        }

        private static void refresh_IsIronNerdMode()
        {
            IsIronNerdMode = switches[133];
        }

        private static void refresh_IsUnbreakableMode()
        {
            IsUnbreakableMode = switches[132];
        }

        private static void refresh_IsSurvivalMode()
        {
            IsSurvivalMode = switches[131];
        }

        private static void refresh_IsDemo()
        {
            IsDemo = switches[128];
        }
        
        /// <summary>
        /// Runs after loading a save and also at the end of new-game setup. Subscriptions are
        /// registered on the current switches object and all mode flags are refreshed from it.
        /// After that the method syncs DLC switches, applies or clears classic-mode data, runs each
        /// actor's AfterLoading, refreshes seasonal, platform and beta switches, drops survival
        /// states outside survival mode, and applies options. fixProblems runs last.
        /// </summary>
        public static void on_after_load_player(bool newgame)
        {
            switches.Subscribe_Action(128, refresh_IsDemo);
            switches.Subscribe_Action(131, refresh_IsSurvivalMode);
            switches.Subscribe_Action(132, refresh_IsUnbreakableMode);
            switches.Subscribe_Action(133, refresh_IsIronNerdMode);
            switches.Subscribe_Action(134, refresh_IsRandomicityMode);
            switches.Subscribe_Action(135, refresh_IsClassicMode);
            refresh_IsDemo();
            refresh_IsSurvivalMode();
            refresh_IsUnbreakableMode();
            refresh_IsIronNerdMode();
            refresh_IsRandomicityMode();
            refresh_IsClassicMode();
            List<DLC> disabled_dlcs = new List<DLC>();
            // A DLC with a positive installed_game_switch that is visible and installed locally
            // gets its switch turned on. Otherwise, if the switch at installed_game_switch is
            // already on, the DLC's code is added to disabled_dlcs.
            foreach (var item in DlcData.data.Values)
            {
                if (item.installed_game_switch > 0 && item.visible && item.installed_locally)
                {
                    switches[item.installed_game_switch] = true;
                }
                else if (switches[item.installed_game_switch])
                {
                    disabled_dlcs.Add(item.code);
                }
            }

            
            // Classic mode sets base_actor_damage_ui to 2, converts the database and clears each
            // actor's classic-mode cache. Otherwise the value is 1. This runs before AfterLoading,
            // so actors finish loading against the converted data.
            if (IsClassicMode)
            {
                Game_Actor.base_actor_damage_ui = 2;
                DataBase.ConvertToClassicMode();
                foreach (var actor in actors._data)
                {
                    actor.Value.ClearCacheForClassicMode();
                }
            }
            else
            {
                Game_Actor.base_actor_damage_ui = 1;
            }

            foreach (var actor in actors._data)
            {
                actor.Value.AfterLoading();
            }

            refresh_seasonal_switches();
            refresh_platform_switches();
            refresh_beta_switches();
            if (!IsSurvivalMode)
            {
                foreach (var party in parties)
                {
                    if (party != null)
                        party.clear_suvival_states();
                }
            }

            applyOptions();
            fixProblems();
        }

        /// <summary>
        /// Every interface switch is written on each load, and only IsTouchInterface ends up true.
        /// </summary>
        private static void refresh_platform_switches()
        {
            switches[(int)SwitchName.IsDesktopInterface] = false;
            switches[(int)SwitchName.IsMobileInterface] = false;
            switches[(int)SwitchName.IsConsoleInterface] = false;
            switches[(int)SwitchName.IsTVInterface] = false;
            switches[(int)SwitchName.IsTouchInterface] = true;
            switches[(int)SwitchName.IsWebInterface] = false;
        }

        private static void refresh_beta_switches()
        {
            switches[(int)SwitchName.fDLC0_Mast_IsClassicMastery] = true;
        }
        
        /// <summary>
        /// For each seasonal event, it stores the current year in a variable while the date is
        /// inside the event's window. The event switch is then turned off if the matching quest
        /// variable shows the event was already done this season.
        /// </summary>
        private static void refresh_seasonal_switches()
        {
            int year = DateTime.Now.Year;
            int month = DateTime.Now.Month;
            int day = DateTime.Now.Day;

            bool use_seasonal_stuff_halloween = SeasonalEvent.IsHalloween(month, day);
            if (use_seasonal_stuff_halloween)
            {
                variables[(int)VariableIndex.SeasonalEvent_halloween_year] = year;
                if (variables[(int)VariableIndex.SeasonalEvent_questing_last_year] == year)
                    use_seasonal_stuff_halloween = false;
            }
            switches[(int)SwitchName.SeasonalEvent_halloween_is_now] = use_seasonal_stuff_halloween;

            bool use_seasonal_stuff_xmas = SeasonalEvent.IsXmas(month, day);
            if (use_seasonal_stuff_xmas)
            {
                variables[(int)VariableIndex.SeasonalEvent_xmas_year] = year;
                // The Christmas check compares against the year of the date 31 days earlier, not
                // the current year. In the first days of January that is the previous year, so a
                // quest finished in the December part of the same season still turns the event
                // off.
                if (variables[(int)VariableIndex.SeasonalEvent_questing_xmas_year] == (DateTime.Now - TimeSpan.FromDays(31)).Year)
                    use_seasonal_stuff_xmas = false;
            }
            switches[(int)SwitchName.SeasonalEvent_xmas_is_now] = use_seasonal_stuff_xmas;

            bool use_seasonal_stuff_carnival = SeasonalEvent.IsCarnival(month, day);
            if (use_seasonal_stuff_carnival)
            {
                variables[(int)VariableIndex.SeasonalEvent_carnival_year] = year;
                if (variables[(int)VariableIndex.SeasonalEvent_carnival_year_last_race_with_tutorial] == year)
                    use_seasonal_stuff_carnival = false;
            }
            switches[(int)SwitchName.SeasonalEvent_carnival_is_now] = use_seasonal_stuff_carnival;
        }

        /// <summary>
        /// For each player, trailing follower entries whose face is null or has no actor are
        /// removed from the end. Non-null faces are disposed, and the loop stops at the last valid
        /// follower. For example, [A, B, empty] becomes [A, B]. Invalid entries before a valid one
        /// are kept.
        /// </summary>
        private static void fixProblems()
        {
            foreach (var item in players)
            {
                while (item.followers.data.Count > 0)
                {
                    var face = item.followers.data.Last();
                    if (face != null && face.actor != null)
                        break;
                    if (face != null)
                        face.dispose();
                    item.followers.data.pop();
                }
            }
        }

        /// <summary>
        /// Returns early when switches or variables are not set yet, for example before any game is
        /// loaded. Each battle actor's start states in the inclusive range Easy to NoCP are added
        /// when options.easy is on and removed otherwise. Then the dialogue, skip-tutorial and
        /// current-language values are copied into their switch and variable slots.
        /// </summary>
        public static void applyOptions()
        {
            if (switches == null)
                return;
            if (variables == null)
                return;
            foreach (var party in parties)
            {
                foreach (var ba in party.battle_actors)
                {
                    var actor = actors[ba];
                    foreach (var state in actor.start_state_set)
                    {
                        if (state >= (int)States.Easy && state <= (int)States.NoCP)
                        {
                            if (!options.easy)
                                actor.remove_state(state);
                            else
                                actor.add_state(state);
                        }
                    }
                }
            }

            switches[(int)SwitchName.dialogue_box] = options.dialogue;
            switches[(int)SwitchName.skip_tutorials] = options.SkipTutorials;
            variables[(int)VariableIndex.Language_current_lang] = LocString.lang;
        }

        public static void on_after_load_map()
        {
            system.on_after_load_map();
        }

        /// <summary>
        /// A transfer is allowed only when no player is busy and no message window is busy or
        /// visible.
        /// </summary>
        public static bool island_transfer_valid()
        {
            if (players.Any(p => p.busy))
                return false;
            if (messages.Any(m => m.any_busy || m.visible))
                return false;
            return true;
        }

        /// <summary>
        /// Refreshes the list of active islands first. In random-world mode, any activable island
        /// without stored data gets data created and then placed. If some islands already had data,
        /// only the new ones are fitted around them with add_randomized_islands. Otherwise the
        /// whole map is laid out with randomize_islands.
        /// </summary>
        public static void on_after_load_world()
        {
            world.refresh_active_islands();
            if (IsRandomicityMode)
            {
                List<KeyValuePair<int, Game_Island_Data>> new_islands_to_randomize =
                    new List<KeyValuePair<int, Game_Island_Data>>();

                List<KeyValuePair<int, Game_Island_Data>> pre_placed_islands =
                    new List<KeyValuePair<int, Game_Island_Data>>();

                foreach (var item in world.activable_islands)
                {
                    Game_Island_Data island_data = null;
                    if (!world.islands_data.TryGetValue(item.id, out island_data))
                    {
                        island_data = Game_Island.initialize_island_data(item);
                        world.islands_data[item.id] = island_data;
                        new_islands_to_randomize.Add(new KeyValuePair<int, Game_Island_Data>(item.id, island_data));
                    }
                    else
                    {
                        pre_placed_islands.Add(new KeyValuePair<int, Game_Island_Data>(item.id, island_data));
                    }
                }
                if (pre_placed_islands.Count > 0)
                    add_randomized_islands(new_islands_to_randomize, pre_placed_islands);
                else
                    randomize_islands(new_islands_to_randomize);
            } else
            {
                foreach (var island in world.activable_islands)
                {
                    Game_Island_Data island_data = null;
                    if (world.islands_data.TryGetValue(island.id, out island_data))
                    {
                        // X == int.MinValue marks stored bounds that were never set. Such bounds
                        // are copied from the database layout when random-world mode is off.
                        if (island_data.bounds.X == int.MinValue)
                            island_data.bounds = DataBase.world.islands[island.id].bounds;
                    }
                }
            }

            // Saves from an older svn version get island variables refreshed from the island
            // customizations. A set with at most 5 variables is fully reinitialized. Larger sets
            // only have the indices from GM.FromTo(61, 80) overwritten by IslandVariable
            // customizations whose data[0] names that index.
            if (system.svn_version_id_saved_game < ApplicationSettings.svn_version)
            {
                int[] initialize = GM.FromTo(61, 80).ToArray();
                foreach (var item in world.islands_data)
                {
                    Island island = DataBase.world.islands[item.Key];
                    if (island != null && island.customizations != null)
                    {
                        if (item.Value.variables.count <= 5)
                        {
                            Game_Island.initialize_island_variables(island, item.Value.variables);
                        }
                        else
                        {
                            foreach (var i in initialize)
                            {
                                var point = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandVariable && x.data[0] == i);
                                if (point != null)
                                {
                                    item.Value.variables[i] = point.data[1];
                                }
                            }
                        }
                    }
                }
                // The current island is refreshed the same way through GameLogic.island. A local
                // named island is declared inside this block, so the static field is written out
                // in full.
                if (island.island_id != 0)
                {
                    Island island = DataBase.world.islands[GameLogic.island.island_id];
                    if (island != null && island.customizations != null)
                    {
                        if (GameLogic.island.variables.count <= 5)
                        {
                            Game_Island.initialize_island_variables(island, GameLogic.island.variables);
                        }
                        else
                        {
                            foreach (var i in initialize)
                            {
                                var point = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandVariable && x.data[0] == i);
                                if (point != null)
                                {
                                    GameLogic.island.variables[i] = point.data[1];
                                }
                            }
                        }
                    }
                }
            }
        }


        
        /// <summary>
        /// Builds a full random layout in four rings around a random centre, each ring inside a
        /// growing square radius. Each pass works on a copy of the island data and assigns bounds
        /// on the island data objects. A GenerationFailedException abandons the pass and the loop
        /// retries. After more than 10 failed passes, the world rectangle is first made square and
        /// then grown by 64 on each retry.
        /// </summary>
        private static void randomize_islands(List<KeyValuePair<int, Game_Island_Data>> new_islands_to_randomize)
        {
            if (new_islands_to_randomize.Count == 0)
                return;
            int max_island_size = world.active_islands.Max(i => Math.Max(i.bounds.Width, i.bounds.Height));

            Rectangle external = new Rectangle(DataBase.world.min_x, DataBase.world.min_y, DataBase.world.max_x - DataBase.world.min_x, DataBase.world.max_y - DataBase.world.min_y);
            bool draw_names = false;
            int new_world_generation_version = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    new_world_generation_version++;

                    // A copy of the data is taken so that removing the fixed groups and bucketing
                    // by direction leaves world.islands_data itself unchanged.
                    var dictio = new Dictionary<int, Game_Island_Data>(world.islands_data);

                    // The fixed groups are found through island_from_original_island_id and kept
                    // out of the buckets, so they are placed by their own steps below.
                    int gate_indoors = world.island_from_original_island_id((int)Loc.perma_888_Capanna_del_demolitore);
                    int left_oasi = world.island_from_original_island_id((int)Loc.perma_110_Isola);

                    int[] seacafe_indoors = new int[] { 18, 12, 19 }.Select(x => world.island_from_original_island_id(x)).ToArray();
                    int[] caves9 = new int[] { 38, 39, 43 }.Select(x => world.island_from_original_island_id(x)).ToArray();
                    int[] hamlet = new int[] { 40, 42, 41 }.Select(x => world.island_from_original_island_id(x)).ToArray();

                    Game_Island_Data gate_indoors_data = world.islands_data[gate_indoors];
                    Game_Island_Data left_oasi_data = world.islands_data[left_oasi];

                    Game_Island_Data[] seacafe_indoors_data = seacafe_indoors.Select(x => world.islands_data[x]).ToArray();

                    List<KeyValuePair<int, Game_Island_Data>> caves9_data = caves9.Select(x => new KeyValuePair<int, Game_Island_Data>(x, world.islands_data[x])).ToList();

                    List<KeyValuePair<int, Game_Island_Data>> hamlet_data = hamlet.Select(x => new KeyValuePair<int, Game_Island_Data>(x, world.islands_data[x])).ToList();
                    
                    dictio.Remove(gate_indoors);
                    dictio.Remove(left_oasi);
                    foreach (var item in seacafe_indoors)
                    {
                        dictio.Remove(item);
                    }
                    foreach (var item in caves9)
                    {
                        dictio.Remove(item);
                    }
                    foreach (var item in hamlet)
                    {
                        dictio.Remove(item);
                    }

                    List<KeyValuePair<int, Game_Island_Data>> centrals = new List<KeyValuePair<int, Game_Island_Data>>();
                    List<KeyValuePair<int, Game_Island_Data>> east = new List<KeyValuePair<int, Game_Island_Data>>();
                    List<KeyValuePair<int, Game_Island_Data>> west = new List<KeyValuePair<int, Game_Island_Data>>();
                    List<KeyValuePair<int, Game_Island_Data>> north = new List<KeyValuePair<int, Game_Island_Data>>();
                    List<KeyValuePair<int, Game_Island_Data>> south = new List<KeyValuePair<int, Game_Island_Data>>();
                    List<KeyValuePair<int, Game_Island_Data>> poi = new List<KeyValuePair<int, Game_Island_Data>>();
                    foreach (var item in dictio)
                    {
                        // Islands are bucketed by their h_see_distance variable. 1 goes to east, 2
                        // to west, 3 to north and 4 to south. Zero or negative goes to centrals,
                        // and any value above 4 goes to poi. The direction buckets and centrals
                        // are shuffled, so add_to_block's first-N choice is random.
                        int see_dist = item.Value.variables[(int)island_variables.h_see_distance];
                        switch (see_dist)
                        {
                            case 1:
                                east.Add(item);
                                break;
                            case 2:
                                west.Add(item);
                                break;
                            case 3:
                                north.Add(item);
                                break;
                            case 4:
                                south.Add(item);
                                break;
                            default:
                                if (see_dist <= 0)
                                    centrals.Add(item);
                                else
                                    poi.Add(item);
                                break;
                        }
                    }

                    east.Shuffle();
                    west.Shuffle();
                    north.Shuffle();
                    south.Shuffle();
                    centrals.Shuffle();

                    // others collects every island placed in this pass. The placement helpers
                    // check new islands against it to avoid overlaps.
                    List<KeyValuePair<int, Game_Island_Data>> others = new List<KeyValuePair<int, Game_Island_Data>>(dictio.Count + 5);
                    dictio.Clear();

                    Point central_location = new Point(GM.rand(external.Left, external.Right), GM.rand(external.Top, external.Bottom));

                    int current_radius = 250;


                    int placed_area = 0;
                    // The ring radius is √(placed area) × area_factor / 2. For example, a placed
                    // area of 40000 gives √40000 = 200, so 200 × 1.75 / 2 = 175.
                    float area_factor = 1.75f;
                    float area_factor_bis = 2f;

                    // spacing is passed as distribute_islands_in_radius's max_iterations argument.
                    // It is the number of random attempts per island before the search radius
                    // grows, and it is raised for the outer rings.
                    int spacing = 50;
                    /***   Place OSI and GATE   ***/
                    {
                        // The first group is the oasis, the gate and the three seacafe_indoors
                        // islands. They are placed first with max_distance 10, so each one lands
                        // next to the one placed before it.
                        var initial_set = new List<KeyValuePair<int, Game_Island_Data>>();
                        initial_set.Add(new KeyValuePair<int, Game_Island_Data>(left_oasi, left_oasi_data));
                        initial_set.Add(new KeyValuePair<int, Game_Island_Data>(gate_indoors, gate_indoors_data));
                        for (int i = 0; i < seacafe_indoors.Length; i++)
                        {
                            initial_set.Add(new KeyValuePair<int, Game_Island_Data>(seacafe_indoors[i], seacafe_indoors_data[i]));
                        }

                        var block = new List<KeyValuePair<int, Game_Island_Data>>();

                        // The inner ring gets all centrals, half the east bucket and a quarter of
                        // the west bucket, with integer division. For example, 7 east islands
                        // gives 3.
                        add_to_block(block, centrals, centrals.Count);
                        add_to_block(block, east, east.Count / 2);
                        add_to_block(block, west, west.Count / 4);
                        placed_area += initial_set.Concat(block).Sum(x => x.Value.bounds.Area());

                        current_radius = (int)(Math.Sqrt(placed_area) * area_factor / 2f);

                        distribute_islands_in_radius(central_location, external, initial_set, others, spacing, 10, ref current_radius);
                        block.Shuffle();
                        distribute_islands_in_radius(central_location, external, block, others, spacing, 0, ref current_radius);
                        int placed_radius = current_radius;
                        save_test_image($"{new_world_generation_version:000}_b_1", others, external, draw_names);
                    }
                    /*******/
                    /***   Place EAST/WEST/NORTH and CAVES   ***/
                    {
                        //Add more areas
                        var block = new List<KeyValuePair<int, Game_Island_Data>>();

                        add_to_block(block, east, east.Count);
                        // The count is taken from what is left in west, so this is 3/8 of the
                        // remainder. For example, 9 remaining gives (int)(9 × 0.375) = 3.
                        add_to_block(block, west, (int)(west.Count * 3f / 4f * 1f/2f));
                        add_to_block(block, north, (int)(north.Count / 4f));

                        int nowarea = block.Sum(x => x.Value.bounds.Area());
                        int area1 = caves9_data.Sum(x => x.Value.bounds.Area());
                        placed_area += nowarea + area1;

                        // Math.Max keeps the ring radius from shrinking, even when the new area
                        // would give a smaller value.
                        current_radius = (int)Math.Max(Math.Sqrt(placed_area) * area_factor / 2f, current_radius);
                        int attempts = 0;
                        // The caves9 group is placed as a cluster: a free square is found inside
                        // the current radius, and each cave is put within 18 of the previous one.
                        // A failed try removes any caves already added to others before trying
                        // again. After more than 10 failures a GenerationFailedException restarts
                        // the whole pass. The bare catch also catches InvalidOperationException
                        // thrown by make_internal.
                        while (true)
                        {
                            try
                            {
                                // The group square's half-side is √(group area) × 2 / 2, which is
                                // just √area. For example, 90000 gives a 600 × 600 spot.
                                int radius = (int)(Math.Sqrt(area1) * area_factor_bis / 2f);
                                var free_spot = find_free_spot(central_location, current_radius, radius, external, others);
                                distribute_islands_in_radius(free_spot.Center, external, caves9_data, others, spacing, 18, ref radius);
                                break;
                            }
                            catch
                            {
                                foreach (var island in caves9_data)
                                {
                                    others.RemoveAll(x => x.Key == island.Key);
                                }
                                attempts++;
                                if (attempts > 10)
                                    throw new GenerationFailedException();
                            }
                        }
                        block.Shuffle();
                        // max_distance -1 turns off neighbour clustering, so these islands are
                        // dropped at random points inside the current radius.
                        distribute_islands_in_radius(central_location, external, block, others, spacing, -1, ref current_radius);

                        int placed_radius = current_radius;
                        save_test_image($"{new_world_generation_version:000}_b_2", others, external, draw_names);
                    }
                    /*******/
                    /***   Place WEST/NORTH/SOUTH and HAMLET   ***/
                    {
                        var block = new List<KeyValuePair<int, Game_Island_Data>>();

                        add_to_block(block, west, west.Count);
                        add_to_block(block, north, (int)(north.Count * 3f / 4f * 1f / 2f));
                        add_to_block(block, south, (int)(south.Count / 4f));

                        int nowarea = block.Sum(x => x.Value.bounds.Area());
                        int area1 = hamlet_data.Sum(x => x.Value.bounds.Area());
                        placed_area += nowarea + area1;

                        current_radius = (int)Math.Max(Math.Sqrt(placed_area) * area_factor / 2f, current_radius);
                        int attempts = 0;
                        while (true)
                        {
                            try
                            {
                                int radius = (int)(Math.Sqrt(area1) * area_factor_bis / 2f);
                                var free_spot = find_free_spot(central_location, current_radius, radius, external, others);
                                distribute_islands_in_radius(free_spot.Center, external, hamlet_data, others, spacing, 18, ref radius);
                                break;
                            }
                            catch
                            {
                                foreach (var island in hamlet_data)
                                {
                                    others.RemoveAll(x => x.Key == island.Key);
                                }
                                attempts++;
                                if (attempts > 10)
                                    throw new GenerationFailedException();
                            }
                        }
                        block.Shuffle();
                        // The attempt budget per island grows for outer rings: 50, then 75 here,
                        // then 125 for the last ring.
                        spacing += 25;
                        distribute_islands_in_radius(central_location, external, block, others, spacing, -1, ref current_radius);
                        int placed_radius = current_radius;
                        save_test_image($"{new_world_generation_version:000}_b_3", others, external, draw_names);
                    }
                    /*******/
                    /***   Place NORTH/SOUTH/CENTRALS   ***/
                    {
                        var block = new List<KeyValuePair<int, Game_Island_Data>>();

                        // The last ring takes whatever remains in north, south and centrals.
                        // Islands in poi are not added to any block.
                        add_to_block(block, north, north.Count);
                        add_to_block(block, south, south.Count);
                        add_to_block(block, centrals, centrals.Count);

                        int nowarea = block.Sum(x => x.Value.bounds.Area());
                        placed_area += nowarea;

                        current_radius = (int)Math.Max(Math.Sqrt(placed_area) * area_factor / 2f, current_radius);

                        block.Shuffle();
                        spacing += 50;
                        distribute_islands_in_radius(central_location, external, block, others, spacing, -1, ref current_radius);
                        int placed_radius = current_radius;
                        save_test_image($"{new_world_generation_version:000}_b_4", others, external, draw_names);
                    }
                    /*******/

                    success = true;
                }
                catch (GenerationFailedException gfe)
                {
                    // The first 10 failures retry with the same rectangle. After that, a
                    // non-square rectangle is squared to its larger side, and a square one grows
                    // by 64 on each axis.
                    if (new_world_generation_version > 10)
                    {
                        if (external.Width != external.Height)
                        {
                            external.Width = Math.Max(external.Width, external.Height);
                            external.Height = external.Width;
                        }
                        else
                        {
                            external.Width += 64;
                            external.Height += 64;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds new islands around an existing layout. The world rectangle is squared, and each new
        /// island is placed alone at a random free point within half the width of the centre, with
        /// 300 attempts. Each pass starts from copies of both lists. After more than 5 failed
        /// passes the rectangle grows by 64 per axis.
        /// </summary>
        private static void add_randomized_islands(List<KeyValuePair<int, Game_Island_Data>> new_islands_to_randomize, List<KeyValuePair<int, Game_Island_Data>> pre_placed_islands)
        {
            if (new_islands_to_randomize.Count == 0)
                return;
            int max_island_size = world.active_islands.Max(i => Math.Max(i.bounds.Width, i.bounds.Height));

            Rectangle external = new Rectangle(DataBase.world.min_x, DataBase.world.min_y, DataBase.world.max_x - DataBase.world.min_x, DataBase.world.max_y - DataBase.world.min_y);
            external.Width = Math.Max(external.Width, external.Height);
            external.Height = external.Width;
            save_test_image("add_start", pre_placed_islands, external, false);

            bool draw_names = false;
            int new_world_generation_version = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    new_world_generation_version++;
                    int spacing = 300;
                    
                    List<KeyValuePair<int, Game_Island_Data>> islands_to_place = new_islands_to_randomize.ToList();
                    List<KeyValuePair<int, Game_Island_Data>> placed_islands = pre_placed_islands.ToList();
                    Point central_location = external.Center;
                    // The starting radius equals half the square's width, which is also the
                    // largest allowed radius from the centre. For example, width 4000 gives radius
                    // 2000 = maxRadius. After 300 misses the radius becomes 2025, which is over
                    // the limit, so the pass fails instead of widening.
                    int current_radius = external.Width / 2;
                    islands_to_place.Shuffle();

                    for (int i = 0; i < islands_to_place.Count; i++)
                    {
                        // Each island goes in as its own one-item list. An earlier island is
                        // therefore not undone when a later one forces a radius increase.
                        List<KeyValuePair<int, Game_Island_Data>> temp = new List<KeyValuePair<int, Game_Island_Data>>() { islands_to_place[i] };
                        distribute_islands_in_radius(central_location, external, temp, placed_islands, spacing, -1, ref current_radius);
                        save_test_image($"add_{new_world_generation_version:000}_{i}", placed_islands, external, draw_names);
                    }

                    success = true;
                }
                catch (GenerationFailedException gfe)
                {
                    if (new_world_generation_version > 5)
                    {
                        if (external.Width != external.Height)
                        {
                            external.Width = Math.Max(external.Width, external.Height);
                            external.Height = external.Width;
                        }
                        else
                        {
                            external.Width += 64;
                            external.Height += 64;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a square of side 2 × new_block_radius that touches no placed island. Its centre
        /// is picked at random inside a square of the given radius around centro, clamped so the
        /// block fits the world. Every 50 misses the radius grows by 100. Once it passes the
        /// largest distance from centro to a world edge, a GenerationFailedException is thrown.
        /// </summary>
        private static Rectangle find_free_spot(Point centro, int radius, int new_block_radius, Rectangle external_rect, List<KeyValuePair<int, Game_Island_Data>> placed_islands)
        {
            // Despite their names, these hold the farther horizontal and vertical distances from
            // centro to the world edges. maxRadius is the larger of the two.
            int verticalGap = Math.Max(external_rect.Right - centro.X, centro.X - external_rect.Left);
            int horizontalGap = Math.Max(external_rect.Bottom - centro.Y, centro.Y - external_rect.Top);
            int maxRadius = Math.Max(verticalGap, horizontalGap);
            int left = Math.Max(external_rect.X + new_block_radius, centro.X - radius);
            int top = Math.Max(external_rect.Y + new_block_radius, centro.Y - radius);
            int right = Math.Min(external_rect.Right - new_block_radius, centro.X + radius);
            int bottom = Math.Min(external_rect.Bottom - new_block_radius, centro.Y + radius);
            int x = GM.rand(left, right);
            int y = GM.rand(top, bottom);
            Rectangle tentative_pos = new Rectangle(x - new_block_radius, y - new_block_radius, new_block_radius * 2, new_block_radius * 2);

            tentative_pos = make_internal(tentative_pos, external_rect);
            int attempts = 0;
            while (placed_islands.Any(p => p.Value.bounds.Intersects(tentative_pos)))
            {
                attempts++;
                if (attempts > 50)
                {
                    attempts = 0;
                    radius += 100;
                    if (radius > maxRadius)
                    {
                        throw new GenerationFailedException();
                    }
                    left = Math.Max(external_rect.X + new_block_radius, centro.X - radius);
                    top = Math.Max(external_rect.Y + new_block_radius, centro.Y - radius);
                    right = Math.Min(external_rect.Right - new_block_radius, centro.X + radius);
                    bottom = Math.Min(external_rect.Bottom - new_block_radius, centro.Y + radius);
                }
                x = GM.rand(left, right);
                y = GM.rand(top, bottom);
                tentative_pos = new Rectangle(x - new_block_radius, y - new_block_radius, new_block_radius * 2, new_block_radius * 2);

                tentative_pos = make_internal(tentative_pos, external_rect);
            }
            return tentative_pos;
        }

        /// <summary>
        /// Moves a rectangle to sit at least one unit inside external_rect. It shrinks the width or
        /// height only when the rectangle is too large to fit. For example, with world
        /// (0,0,1000,1000), bounds at X 950 and width 100 have Right 1050, so X becomes max(1, 1000
        /// − 100 − 1) = 899. Anything still not contained causes InvalidOperationException.
        /// </summary>
        private static Rectangle make_internal(Rectangle bounds, Rectangle external_rect)
        {
            if (bounds.X <= external_rect.X)
            {
                bounds.X = external_rect.X + 1;
            }
            if (bounds.Y <= external_rect.Y)
            {
                bounds.Y = external_rect.Y + 1;
            }
            if (bounds.Right >= external_rect.Right)
            {
                bounds.X = Math.Max(external_rect.X + 1, external_rect.Right - bounds.Width - 1);
                bounds.Width = Math.Min(bounds.Width, external_rect.Width - 2);
            }
            if (bounds.Bottom >= external_rect.Bottom)
            {
                bounds.Y = Math.Max(external_rect.Y + 1, external_rect.Bottom - bounds.Height - 1);
                bounds.Height = Math.Min(bounds.Height, external_rect.Height - 2);
            }
            if (!external_rect.Contains(bounds))
            {

                throw new InvalidOperationException();
            }
            return bounds;
        }

        /// <summary>
        /// Places islands_to_place in order, either at random or next to the last one placed in
        /// this call, inside a square of radius around centro. Each island gets max_iterations
        /// attempts. When they run out, the radius grows by 25, every island placed by this call is
        /// removed from placed_islands, and placement restarts from the first island. radius is
        /// passed by ref, so the caller keeps the widened value.
        /// </summary>
        private static void distribute_islands_in_radius(Point centro, Rectangle external_rect, List<KeyValuePair<int, Game_Island_Data>> islands_to_place, List<KeyValuePair<int, Game_Island_Data>> placed_islands, int max_iterations, int max_distance, ref int radius)
        {
            int verticalGap = Math.Max(external_rect.Right - centro.X, centro.X - external_rect.Left);
            int horizontalGap = Math.Max(external_rect.Bottom - centro.Y, centro.Y - external_rect.Top);
            int maxRadius = Math.Max(verticalGap, horizontalGap);
            // A radius that already reaches past the farthest world edge from centro fails at
            // once.
            if (radius > maxRadius)
            {
                throw new GenerationFailedException();
            }
            List<KeyValuePair<int, Game_Island_Data>> locally_placed_islands = new List<KeyValuePair<int, Game_Island_Data>>();

            Rectangle external = new Rectangle(centro.X - radius, centro.Y - radius, radius * 2, radius * 2);
            external = make_internal(external, external_rect);
            for (int current_island_set = 0; current_island_set < islands_to_place.Count; current_island_set++)
            {
                var kvp_island = islands_to_place.ElementAtOrDefault(current_island_set);
                Game_Island_Data island = kvp_island.Value;

                int attempts = 0;
                while (true)
                {
                    attempts++;
                    if (attempts > max_iterations)
                    {
                        radius += 25;
                        attempts = 0;
                        if (radius > maxRadius)
                        {
                            throw new GenerationFailedException();
                        }
                        foreach (var kvplaced in locally_placed_islands)
                        {
                            placed_islands.RemoveAll(x => x.Key == kvplaced.Key);
                        }
                        locally_placed_islands.Clear();
                        external = new Rectangle(centro.X - radius, centro.Y - radius, radius * 2, radius * 2);
                        external = make_internal(external, external_rect);
                        // Setting the index to -1 and breaking makes the check after the loop skip
                        // this island. The for increment then restarts the list at index 0.
                        current_island_set = -1;
                        break;
                    }
                    else
                    {
                        // Clustering mode applies only when max_distance is positive and this call
                        // has already placed at least one island to stand next to.
                        if (max_distance > 0 && locally_placed_islands.Count > 0)
                        {
                            bool main_try_success = false;

                            int next_to_placed_index = locally_placed_islands.Count - 1;
                            Game_Island_Data next_to_placed = locally_placed_islands.ElementAtOrDefault(next_to_placed_index).Value;
                            // Walks back from the most recently placed island and skips neighbours
                            // that straddle the search square's edge. A neighbour fully inside, or
                            // fully outside but not intersecting it, is accepted. Going before
                            // index 0 makes ElementAtOrDefault return a default pair with a null
                            // Value, which ends the walk.
                            while (next_to_placed != null && next_to_placed.bounds.Intersects(external) && !external.Contains(next_to_placed.bounds))
                            {
                                next_to_placed_index--;
                                next_to_placed = locally_placed_islands.ElementAtOrDefault(next_to_placed_index).Value;
                            }
                            // If no neighbour is usable, the attempt is used up without changes.
                            // Enough such attempts lead to the radius increase above.
                            if (next_to_placed == null)
                            {
                                continue;
                            }

                            // These limits bound where the new island's corner can go: within
                            // max_distance of the neighbour on every side, while keeping the whole
                            // island inside the search square.
                            int right = Math.Min(next_to_placed.bounds.Right + max_distance + 1, external.Right - island.bounds.Width);
                            int left = Math.Max(next_to_placed.bounds.Left - max_distance - island.bounds.Width, external.Left);
                            int up = Math.Max(next_to_placed.bounds.Top - max_distance - island.bounds.Height, external.Top);
                            int down = Math.Min(next_to_placed.bounds.Bottom + max_distance + 1, external.Bottom - island.bounds.Height);

                            // The side is one of 2, 4, 6 or 8. The switch below places the island
                            // below (2), left (4), right (6) or above (8) the neighbour.
                            int random_covered_side = (GM.rand(4) + 1) * 2;
                            int tries = 0;
                            while (!main_try_success)
                            {
                                tries++;
                                // After four sides fail against one neighbour, the next earlier
                                // usable neighbour is tried and the side count restarts. When none
                                // is left, the attempt ends without success.
                                if (tries > 4)
                                {
                                    next_to_placed_index--;
                                    next_to_placed = locally_placed_islands.ElementAtOrDefault(next_to_placed_index).Value;
                                    while (next_to_placed != null && next_to_placed.bounds.Intersects(external) && !external.Contains(next_to_placed.bounds))
                                    {
                                        next_to_placed_index--;
                                        next_to_placed = locally_placed_islands.ElementAtOrDefault(next_to_placed_index).Value;
                                    }
                                    if (next_to_placed == null)
                                    {
                                        break;
                                    }
                                    right = Math.Min(next_to_placed.bounds.Right + max_distance + 1, external.Right - island.bounds.Width);
                                    left = Math.Max(next_to_placed.bounds.Left - max_distance - island.bounds.Width, external.Left);
                                    up = Math.Max(next_to_placed.bounds.Top - max_distance - island.bounds.Height, external.Top);
                                    down = Math.Min(next_to_placed.bounds.Bottom + max_distance + 1, external.Bottom - island.bounds.Height);
                                    random_covered_side = (GM.rand(4) + 1) * 2;
                                    tries = 1;
                                }
                                // Moves to the next side in the cycle 2→4→6→8→2. For example, 8
                                // gives (4 − 1 + 1) % 4 = 0, then (0 + 1) × 2 = 2. The random
                                // start therefore decides which side is tried first.
                                random_covered_side = (((random_covered_side / 2 - 1 + 1) % 4) + 1) * 2;
                                switch (random_covered_side)
                                {
                                    case 6:
                                        // A side with no room left in range is skipped with
                                        // continue. That continues the side loop and uses up one
                                        // of the four tries.
                                        if (right <= next_to_placed.bounds.Right)
                                            continue;
                                        island.bounds.X = GM.rand(next_to_placed.bounds.Right, right);
                                        // The cross-axis range is pulled in by a third of the
                                        // neighbour's size at both ends, which keeps the new
                                        // island roughly level with the side it is placed on.
                                        island.bounds.Y = GM.rand(up + next_to_placed.bounds.Height / 3, down - next_to_placed.bounds.Height / 3);
                                        break;
                                    case 4:
                                        if (left >= next_to_placed.bounds.Left - island.bounds.Width)
                                            continue;
                                        island.bounds.X = GM.rand(left, next_to_placed.bounds.Left - island.bounds.Width);
                                        island.bounds.Y = GM.rand(up + next_to_placed.bounds.Height / 3, down - next_to_placed.bounds.Height / 3);
                                        break;
                                    case 8:
                                        if (up >= next_to_placed.bounds.Top - island.bounds.Height)
                                            continue;
                                        island.bounds.Y = GM.rand(up, next_to_placed.bounds.Top - island.bounds.Height);
                                        island.bounds.X = GM.rand(left + next_to_placed.bounds.Width / 3, right - next_to_placed.bounds.Width / 3);
                                        break;
                                    case 2:
                                        if (down <= next_to_placed.bounds.Bottom)
                                            continue;
                                        island.bounds.Y = GM.rand(next_to_placed.bounds.Bottom, down);
                                        island.bounds.X = GM.rand(left + next_to_placed.bounds.Width / 3, right - next_to_placed.bounds.Width / 3);
                                        break;
                                    default:
                                        throw new InvalidOperationException();
                                }
                                if (!external_rect.Contains(kvp_island.Value.bounds))
                                {
                                    throw new InvalidOperationException();
                                }
                                // Moves two steps around the cycle from the placement side: 6→2,
                                // 4→8, 8→4 and 2→6. An island placed beside its neighbour may then
                                // only be shifted vertically, and one placed above or below only
                                // horizontally, so it slides along the neighbour and does not move
                                // away from it.
                                int shift_dir = (((random_covered_side / 2 - 1 + 2) % 4) + 1) * 2;
                                if (check_intersections(island, placed_islands, locally_placed_islands, shift_dir, external_rect))
                                {
                                    main_try_success = true;
                                }
                            }
                            if (!main_try_success)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            // Without clustering, the island's corner is chosen uniformly so the
                            // whole island stays in the search square. Shift direction 0 then
                            // allows nudging on either axis.
                            island.bounds.X = GM.rand(external.Left, external.Right - island.bounds.Width);
                            island.bounds.Y = GM.rand(external.Top, external.Bottom - island.bounds.Height);
                            if (!external_rect.Contains(kvp_island.Value.bounds))
                            {
                                throw new InvalidOperationException();
                            }
                            if (check_intersections(island, placed_islands, locally_placed_islands, 0, external_rect))
                            {
                                break;
                            }
                        }
                    }
                }
                if (current_island_set < 0)
                    continue;
                if (!external_rect.Contains(kvp_island.Value.bounds))
                {
                    throw new InvalidOperationException();
                }

                // The island is recorded in both lists. The local list allows an undo if the
                // radius has to grow, and the shared list lets later islands and other calls avoid
                // it.
                locally_placed_islands.Add(kvp_island);
                placed_islands.Add(kvp_island);
            }
        }

        /// <summary>
        /// Returns true when the island overlaps nothing. Otherwise it takes the first overlapping
        /// placed island and tries to push the island out of it by the width or height of the
        /// overlap. The narrower overlap axis is tried first, when it is within map_border or when
        /// the suggested direction allows that axis. Direction 0 also allows trying the other axis.
        /// A shift counts only if it clears every placed island, so overlapping two islands at once
        /// usually fails.
        /// </summary>
        private static bool check_intersections(Game_Island_Data island, List<KeyValuePair<int, Game_Island_Data>> placed_islands, List<KeyValuePair<int, Game_Island_Data>> locally_placed_islands, int suggested_shift_dir, Rectangle external_rect)
        {
            int intersecting_index = placed_islands.FindIndex(i => i.Value.bounds.Intersects(island.bounds));
            if (intersecting_index < 0)
            {
                return true;
            }
            Game_Island_Data intersecting = placed_islands[intersecting_index].Value;
            Rectangle intersection = Rectangle.Intersect(island.bounds, intersecting.bounds);
            if (intersection.Width <= intersection.Height && suggested_shift_dir != 2 && suggested_shift_dir != 8)
            {
                if (intersection.Width <= GraphicSettings.map_border || suggested_shift_dir == 4 || suggested_shift_dir == 6)
                {
                    // The island moves away from the other island's position. For example, X 100
                    // with width 200 against another island at X 250 overlaps by 50, so it shifts
                    // to X 50. XNA's Intersects does not count rectangles that only share an edge,
                    // so the island may end up flush against the other one.
                    if (island.bounds.X < intersecting.bounds.X)
                    {
                        if (try_shifting_x(island, placed_islands, -intersection.Width, external_rect))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (try_shifting_x(island, placed_islands, intersection.Width, external_rect))
                        {
                            return true;
                        }
                    }

                    if (suggested_shift_dir == 0)
                    {
                        if (island.bounds.Y < intersecting.bounds.Y)
                        {
                            if (try_shifting_y(island, placed_islands, -intersection.Height, external_rect))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (try_shifting_y(island, placed_islands, intersection.Height, external_rect))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            else if (intersection.Height <= GraphicSettings.map_border || suggested_shift_dir == 2 || suggested_shift_dir == 8)
            {
                if (island.bounds.Y < intersecting.bounds.Y)
                {
                    if (try_shifting_y(island, placed_islands, -intersection.Height, external_rect))
                    {
                        return true;
                    }
                }
                else
                {
                    if (try_shifting_y(island, placed_islands, intersection.Height, external_rect))
                    {
                        return true;
                    }
                }

                if (suggested_shift_dir == 0)
                {
                    if (island.bounds.X < intersecting.bounds.X)
                    {
                        if (try_shifting_x(island, placed_islands, -intersection.Width, external_rect))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (try_shifting_x(island, placed_islands, intersection.Width, external_rect))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Changes island.bounds in place. The shift is undone, and false returned, if the island
        /// would leave the world or touch any placed island. On success the new position stays.
        /// </summary>
        private static bool try_shifting_y(Game_Island_Data island, List<KeyValuePair<int, Game_Island_Data>> placed_islands, int shift_amount, Rectangle external_rect)
        {
            island.bounds.Y += shift_amount;
            if (!external_rect.Contains(island.bounds))
            {
                island.bounds.Y -= shift_amount;
                return false;
            }

            int intersecting_index = placed_islands.FindIndex(i => i.Value.bounds.Intersects(island.bounds));
            if (intersecting_index >= 0 || !external_rect.Contains(island.bounds))
            {
                island.bounds.Y -= shift_amount;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Horizontal version of try_shifting_y, with the same in-place change and the same undo on
        /// failure.
        /// </summary>
        private static bool try_shifting_x(Game_Island_Data island, List<KeyValuePair<int, Game_Island_Data>> placed_islands, int shift_amount, Rectangle external_rect)
        {
            island.bounds.X += shift_amount;
            if (!external_rect.Contains(island.bounds))
            {
                island.bounds.X -= shift_amount;
                return false;
            }

            int intersecting_index = placed_islands.FindIndex(i => i.Value.bounds.Intersects(island.bounds));
            if (intersecting_index >= 0 || !external_rect.Contains(island.bounds))
            {
                island.bounds.X -= shift_amount;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Returns the gap between the edges of two rectangles, with each axis clamped at 0 when
        /// they overlap on it. For example, 100-wide squares centred at x 50 and x 250 give 200 −
        /// 50 − 50 = 100 horizontally and 0 vertically, so the result is 100.
        /// </summary>
        private static double calc_distance(Rectangle bounds_a, Rectangle bounds_b)
        {
            Point gap = bounds_b.Center - bounds_a.Center;
            gap.X = Math.Abs(gap.X) - bounds_a.Width / 2 - bounds_b.Width / 2;
            if (gap.X < 0)
                gap.X = 0;
            gap.Y = Math.Abs(gap.Y) - bounds_a.Height / 2 - bounds_b.Height / 2;
            if (gap.Y < 0)
                gap.Y = 0;

            return Math.Sqrt(gap.X * gap.X + gap.Y * gap.Y);
        }

        /// <summary>
        /// Moves the first count entries out of island_set and into destination_block, removing
        /// them from island_set. If count is larger than the list, RemoveAt or the index read
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static void add_to_block(List<KeyValuePair<int, Game_Island_Data>> destination_block, List<KeyValuePair<int, Game_Island_Data>> island_set, int count)
        {
            for (int b = 0; b < count; b++)
            {
                destination_block.Add(island_set[0]);
                island_set.RemoveAt(0);
            }
        }

        private static void save_test_image(string file_name, List<KeyValuePair<int, Game_Island_Data>> placed_islands, Rectangle external, bool draw_names)
        {
        }

        /// <summary>
        /// The scale is the render target size divided by the furthest right and bottom edges of
        /// all non-abstract islands. An island whose id matches current_island_id is replaced by
        /// current_island, so unsaved editor bounds are included. For example, a 512-wide target
        /// and a max right of 4096 gives sx = 0.125. When current_island is given, only islands in
        /// its island_set are drawn. The render target is reset to the back buffer at the end.
        /// </summary>
        public static void draw_all_islands_to_rt(RenderTarget2D preview_rt, int current_island_id = -1, Island current_island = null, bool show_overlay = true)
        {
            int max_right = DataBase.world.islands.Values.Where(x => !x.isabstract).Select(x => x.id == current_island_id ? current_island : x).Max(x => x.bounds.Right);
            int max_bottom = DataBase.world.islands.Values.Where(x => !x.isabstract).Select(x => x.id == current_island_id ? current_island : x).Max(x => x.bounds.Bottom);
            float sx = (float)preview_rt.Width / (float)max_right;
            float sy = (float)preview_rt.Height / (float)max_bottom;

            Graphics.SetRenderTarget(preview_rt);
            // Cleared with biome 1's colour. draw_island then uses a slightly lighter shade of it
            // for each island's frame.
            Graphics.Device.Clear(new Color(DataBase.biomes[1].Color[0], DataBase.biomes[1].Color[1], DataBase.biomes[1].Color[2], 255));
            Graphics.SpriteBatch.Begin();

            foreach (var pair in DataBase.world.islands)
            {
                Island island = pair.Value;
                if (!island.isabstract)
                {
                    if (current_island != null)
                    {
                        if (island.island_set != current_island.island_set)
                            continue;
                        if (island.id == current_island_id)
                        {
                            draw_island(current_island.id, current_island.bounds, current_island.list_color, sx, sy);
                            continue;
                        }
                    }
                    draw_island(island.id, island.bounds, island.list_color, sx, sy);
                }
            }
            if (show_overlay)
            {
                Bitmap overlay = GraphicCache.system("DEV_MapOverlay");
                Graphics.SpriteBatch.Draw(overlay, new Rectangle(0, 0, preview_rt.Width, preview_rt.Height), Color.White);
            }
            Graphics.SpriteBatch.End();

            Graphics.SetRenderTarget(null);
        }

        /// <summary>
        /// Scales the island bounds into preview space and fills them. It then shrinks the
        /// rectangle by the scaled map_border and draws the cached island bitmap inside. If the
        /// bitmap is missing, a flat colour from alt_color is used instead.
        /// </summary>
        public static void draw_island(int island_id, Rectangle island_bounds, int alt_color, float sx, float sy)
        {
            var bounds = new Rectangle((int)(island_bounds.X * sx), (int)(island_bounds.Y * sy), (int)(island_bounds.Width * sx), (int)(island_bounds.Height * sy));
            Graphics.SpriteBatch.Draw(Graphics.mono, bounds, new Color(DataBase.biomes[1].Color[0] + 0.05f, DataBase.biomes[1].Color[1] + 0.05f, DataBase.biomes[1].Color[2] + 0.05f, 255));
            bounds.Inflate(-(int)(GraphicSettings.map_border * sx), -(int)(GraphicSettings.map_border * sy));
            var bitmap = GraphicCache.island(island_id);

            if (!GraphicCache.IsMissing(bitmap))
            {
                Graphics.SpriteBatch.Draw(bitmap, bounds, Color.White);
            }
            else
            {
                Graphics.SpriteBatch.Draw(Graphics.mono, bounds, (Color)Bitmap.text_color(alt_color, "gui_window_game"));
            }
        }

        /// <summary>
        /// The classic text is used only in classic mode, and only when its key is not blank and
        /// its localized text is not blank. Otherwise the normal description is returned.
        /// </summary>
        public static string talent_description(Talent talent)
        {
            if (IsClassicMode && talent.classic_description != null && !string.IsNullOrWhiteSpace(talent.classic_description.key))
            {
                var classic_desc = talent.classic_description.localization;
                if (!string.IsNullOrWhiteSpace(classic_desc))
                    return talent.classic_description.localization;
            }
            return talent.description.localization;
        }

        /// <summary>
        /// After switching the database island set and recomputing the world size, every stored
        /// island's bounds are written back into the database world. The edit is then closed, and
        /// the game world adjusts to the new size.
        /// </summary>
        public static void set_island_set(int new_set)
        {
            DataBase.island_set = new_set;
            World world = DataBase.world;
            world.refresh_size();

            foreach (var item in GameLogic.world.islands_data)
            {
                world.apply_island_bounds(item.Key, item.Value.bounds);
            }
            world.end_bounds_editing();

            GameLogic.world.fix_after_world_resize();
        }

        public static string get_back_filename()
        {
            if (ApplicationSettings.is_editor)
                return "gui_window_editor";
            return "gui_window_game";
        }

        public static bool is_night_UI()
        {
            // Returns false before variables exist. Otherwise night means the daylight phase
            // variable equals 3.
            return variables != null && variables[(int)VariableIndex.daylight_session_phase] == 3;
        }

        public static string gui_panel_filename()
        {
            if (ApplicationSettings.is_editor)
                return "gui_panel_editor";
            return "gui_panel_game";
        }

        /// <summary>
        /// Clean it up
        /// </summary>
        public static void clear_game_object()
        {
            // The old variable set is disposed before a new empty one takes its place. Only
            // variables is reset here.
            if (GameLogic.variables != null)
                GameLogic.variables.dispose();
            GameLogic.variables = new Game_Variables();
        }

        /// <summary>
        /// Thrown by the placement helpers to abandon a layout pass. The retry loops in
        /// randomize_islands and add_randomized_islands catch it. The bare catch blocks around the
        /// group placements also catch it, together with any other exception.
        /// </summary>
        private class GenerationFailedException : OperationCanceledException
        {

        }
    }
}
