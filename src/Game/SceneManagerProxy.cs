/*
 * Static hooks through which game logic opens scenes, starts enumerator-driven procedures and
 * shows UI layers without referencing scene code. Each wrapper calls its public delegate field
 * directly, so the host must assign a delegate before its wrapper is used; an unassigned one
 * throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
namespace PELRILOR.Game
{
    public class SceneManagerProxy
    {
        /// <summary>
        /// Both take a scene name and the constructor arguments gathered by params. stack_scene and
        /// change_scene differ only in which delegate they call.
        /// </summary>
        public static Action<string, object[]> stack_scene_proxy, change_scene_proxy;
        public static void stack_scene(string scene_name, params object[] constructor_params)
        {
            stack_scene_proxy(scene_name, constructor_params);
        }

        internal static void change_scene(string scene_name, params object[] constructor_params)
        {
            change_scene_proxy(scene_name, constructor_params);
        }

        public static Action<IEnumerator<int>> start_procedure_proxy;
        /// <summary>
        /// The procedure is only handed to the delegate; nothing here advances the enumerator.
        /// </summary>
        public static void start_procedure(IEnumerator<int> procedure) =>
            start_procedure_proxy(procedure);

        public static Func<object> background_bitmap_proxy;
        /// <summary>
        /// Reads the delegate on every access, so no value is cached here.
        /// </summary>
        public static object background_bitmap => background_bitmap_proxy();

        public static Action<int, int, int, NameInputMode, object, bool> set_name_layer_proxy;
        public static void set_inventory_layer(int player_index, int event_id, bool boolean, int preselected_actor=-1)
        {
            set_inventory_layer_proxy(player_index, event_id, false, preselected_actor);
        }
        public static Action<int, int, bool, int> set_inventory_layer_proxy;
        /// <summary>
        /// special_param defaults to null and new_pin to false. All six values go to the delegate
        /// in declared order.
        /// </summary>
        public static void set_name_layer(int player_index, int entity_id, int max_char, NameInputMode input_mode, object special_param=null, bool new_pin=false)
        {
            set_name_layer_proxy(player_index, entity_id, max_char, input_mode, special_param, new_pin);
        }

        public static Action<int, int[]> set_cartography_layer_proxy;
        /// <summary>
        /// A null coordinates argument is passed through as is.
        /// </summary>
        public static void set_cartography_layer(int player_index, int[] coordinates = null) =>
            set_cartography_layer_proxy(player_index, coordinates);
        public static Action<int, int> set_battle_layer_proxy;
        public static void set_battle_layer(int player_index, int direction) =>
            set_battle_layer_proxy(player_index, direction);
        public static Action<int, int, List<int[]>> set_shop_layer_proxy;
        public static void set_shop_layer(int player_index, int event_id, List<int[]> rules)
        {
            set_shop_layer_proxy(player_index, event_id, rules);
        }
        public static Action<int> set_crafting_layer_proxy;
        public static void set_crafting_layer(int player_index)
        {
            set_crafting_layer_proxy(player_index);
        }
        public static Action<int, int, List<FishingRule>> set_fishing_layer_proxy;
        /// <summary>
        /// The defaults of -1 and null are forwarded, not replaced.
        /// </summary>
        public static void set_fishing_layer(int player_index, int event_id = -1, List<FishingRule> parameters = null)
        {
            set_fishing_layer_proxy(player_index, event_id, parameters);
        }
        public static Action<int, List<int>, bool> set_levelup_layer_proxy;
        public static void set_levelup_layer(int player_index, List<int> levelup_list, bool from_inventory)
        {
            set_levelup_layer_proxy(player_index, levelup_list, from_inventory);
        }
        public static Action<int, bool, bool, bool> set_progress_layer_proxy;
        public static void set_progress_layer(int player_index, bool only_statistic, bool only_progress, bool individual)
        {
            set_progress_layer_proxy(player_index, only_statistic, only_progress, individual);
        }
        public static Action<int, bool, string, bool> set_parametric_layer_proxy;
        public static void set_parametric_layer(int player_index, bool individual, string name, bool from_inventory)
        {
            set_parametric_layer_proxy(player_index, individual, name, from_inventory);
        }

        public static Func<string> get_state_string_proxy;
        /// <summary>
        /// Calls the delegate each time; the string is not cached.
        /// </summary>
        public static string GetStateString() => get_state_string_proxy();
    }
}
