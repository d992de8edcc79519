/*
 * Lets the player edit a name or text string. prepare stores the target id, character limit and
 * mode, and must run before start, which reads those fields. start builds a text edit window
 * seeded from the island name, an actor, or an event's stored string, plus an input window wired
 * to on_input_ok. on_input_ok writes the edited text back to the same target and returns to the
 * previous scene.
 */
using System.Collections.Generic;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
    class Scene_Name : Scene_MenuBase
    {
        NameInputMode nameInputMode;
        int entity_id;
        int max_char;
        /// <summary>
        /// The slot in the event's string list. It is set only by the four-argument prepare and
        /// used only in EventString mode, so it is 0 otherwise.
        /// </summary>
        int string_index;
        Window_TextEdit
           edit_window;
        Window_NameInput
            input_window;
        Game.Game_Event @event;
        Game.Game_Actor actor;
        //------------------------------------------------------------------------
        protected override IEnumerable<Window_Base> get_all_windows()
        {
            // The edit window is yielded first, so it is searched for a movable cursor before the
            // input window and the base help window.
            yield return edit_window;
            yield return input_window;
            foreach (Window_Base window_base in base.get_all_windows())
            {
                yield return window_base;
            }
        }
        protected override void clear_all_windows()
        {
            edit_window = null; input_window = null;
            base.clear_all_windows();
        }
        //------------------------------------------------------------------------
        public void prepare(int entity_id, int max_char, NameInputMode nameInputMode)
        {
            this.nameInputMode = nameInputMode;
            this.entity_id = entity_id;
            this.max_char = max_char;
        }
        public void prepare(int entity_id, int max_char, NameInputMode nameInputMode, int string_index)
        {
            this.nameInputMode = nameInputMode;
            this.entity_id = entity_id;
            this.max_char = max_char;
            this.string_index = string_index;
        }
        internal override void terminate()
        {
            base.terminate();
        }
        internal override void start()
        {
            base.start();
            Game.Game_Strings.global_event_reference r;
            Game.Game_Strings.global_string_data sd;
            switch (nameInputMode)
            {
                case NameInputMode.Island:
                    edit_window = new Window_TextEdit(0, Game.GameLogic.island.display_name, max_char, (string)DataBase.system.terms.vocab["insert_name_island"].name);
                    break;
                case NameInputMode.Actor:
                    actor = Game.GameLogic.actors[entity_id];
                    edit_window = new Window_NameEdit(0, actor, max_char, (string)DataBase.system.terms.vocab["insert_name_actor"].name);
                    break;
                case NameInputMode.EventString:
                    // Strings are keyed by island, map and event id. If the store is missing or
                    // has no entry, new data starts at the event's position and is stored only
                    // when the store exists.
                    r = new Game.Game_Strings.global_event_reference { island_id = Game.GameLogic.island.island_id, map_id = Game.GameLogic.map.map_id, event_id = entity_id };
                    sd = null;
                    if (Game.GameLogic.strings != null)
                        sd = Game.GameLogic.strings[r];
                    @event = Game.GameLogic.map.events[entity_id];
                    if (sd == null)
                    {
                        sd = new Game.Game_Strings.global_string_data { x = (int)@event.x, y = (int)@event.y };
                        sd.data = new List<string>();
                        if (Game.GameLogic.strings != null)
                            Game.GameLogic.strings[r] = sd;
                    }
                    while (sd.data.Count < string_index + 1) sd.data.Add("");
                    // The list was padded with empty strings up to string_index, so this index is
                    // within range. For example, index 2 on an empty list adds three entries.
                    edit_window = new Window_TextEdit(0, sd.data[string_index], max_char, (string)DataBase.system.terms.vocab["insert_pin"].name);
                    break;
                default:
                    break;
            }

            input_window = new Window_NameInput(0, edit_window);
            // Confirming in the input window calls on_input_ok.
            input_window.set_handler(":ok", on_input_ok);
        }
        //------------------------------------------------------------------------
        public void on_input_ok()
        {
            Game.Game_Strings.global_event_reference r; Game.Game_Strings.global_string_data sd;
            switch (nameInputMode)
            {
                case NameInputMode.Island:
                    Game.GameLogic.island.display_name = edit_window.name;
                    break;
                case NameInputMode.Actor:
                    actor.name = edit_window.name;
                    break;
                case NameInputMode.EventString:
                    // Rebuilds the same key that start used. With no string store the edit is
                    // dropped, because the data built in start was never stored.
                    r = new Game.Game_Strings.global_event_reference { island_id = Game.GameLogic.island.island_id, map_id = Game.GameLogic.map.map_id, event_id = entity_id };
                    if (Game.GameLogic.strings == null)
                        break;
                    sd = Game.GameLogic.strings[r];
                    sd.data[string_index] = edit_window.name;
                    break;
                default:
                    break;
            }
            // Returns to the previous scene after every mode, including modes with no write-back.
            return_scene();
        }
    }
}
