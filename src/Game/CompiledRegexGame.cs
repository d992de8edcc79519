/*
 * Expands backslash escape codes in message text into the values they name, in two variants that
 * share helpers and read static state from GameLogic and DataBase. Both first turn backslashes
 * into a BEL (\x07) marker, so every later pattern matches a marker-prefixed code, and an escaped
 * backslash comes back as a literal one. Codes are then replaced in a fixed order, each numeric
 * argument indexing a variable table or database list. One variant puts fixed placeholders in
 * place of codes that need a live event, string or key binding, reruns itself and strips any code
 * left over. The other resolves those codes against the current map, messages and player, and
 * leaves unmatched marked codes in its result.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Rpg;
using System;
using System.Linq;

namespace PELRILOR.Game
{
    public static class CompiledRegexGame
    {
        /// <summary>
        /// Resolves codes to plain names only, with no icon display mode, and puts bracketed
        /// placeholder text in place of event variables, event strings and key bindings.
        /// </summary>
        public static string convert_escape_characters_translators(string text, int player_index)
        {
            string result = text
                .Replace("<\\l>", "");

            // After these two steps a lone backslash has become the \x07 marker that starts a
            // code, while a doubled marker, which comes from an escaped backslash, turns back into
            // one literal backslash, so the patterns below cannot match it.
            GM.gsub_ip(ref result, @"\\", "\x07");
            GM.gsub_ip(ref result, "\x07\x07", @"\");

            GM.gsub_ip(ref result, "\u0007V\\[(\\d+)\\]", (i) => GameLogic.variables[i].ToString());
            GM.gsub_ip(ref result, "\u0007IV\\[(\\d+)\\]", (i) => GameLogic.island.variables[i].ToString());
            GM.gsub_ip(ref result, "\u0007EV\\[(\\d+)\\]", (int i) => "[EVENT NAME]");
            GM.gsub_ip(ref result, "\u0007PV\\[(\\d+)\\]", (i) => GameLogic.parties[player_index].variables[i].ToString());
            GM.gsub_ip(ref result, "\u0007STRING\\[(\\d+)\\,(\\d+)\\]", (i, j) => "[CODE CONTROLLED TEXT]");

            // Both \N and \P resolve by actor id here; the party lookup used by the other variant
            // is not made.
            GM.gsub_ip(ref result, "\u0007N\\[(\\d+)\\]", (i) => actor_name(i));
            GM.gsub_ip(ref result, "\u0007P\\[(\\d+)\\]", (i) => actor_name(i));
            // Counts the substitutions whose inserted text may itself hold codes, so the result
            // can be passed through again below.
            int new_icons = 0;

            GM.gsub_ip(ref result, "\u0007ITEM\\[(\\d+)\\]", (i) => 
            {
                return DataBase.get_item(i).ToStringEx(ListDisplayMode.Name);
            });

            GM.gsub_ip(ref result, "\u0007SKILL\\[(\\d+)\\]", (i) =>
            {
                return DataBase.skills[i].ToStringEx(ListDisplayMode.Name);
            });

            // Name lookup order is the current island's display name, then a non-empty custom name
            // saved in the world data, then the database's localized name.
            GM.gsub_ip(ref result, "\u0007ISLNAME\\[(\\d+)\\]", (i) =>
            {
                if (i == GameLogic.island.island_id) 
                    return GameLogic.island.display_name;

                string custom_name = null;
                if (GameLogic.world.islands_data.TryGetValue(i, out Game_Island_Data isle)
                    && !string.IsNullOrEmpty(isle.custom_name))
                    custom_name = isle.custom_name;

                if (custom_name != null)
                    return custom_name;

                return DataBase.world.islands[i].localized_name.localization;
            });

            GM.gsub_ip(ref result, "\u0007WEAPON\\[(\\d+)\\]", (i) =>
            {
                return DataBase.weapons[i].ToStringEx(ListDisplayMode.Name);
            });

            GM.gsub_ip(ref result, "\u0007ARMOR\\[(\\d+)\\]", (i) =>
            {
                return DataBase.armors[i].ToStringEx(ListDisplayMode.Name);
            });

            GM.gsub_ip(ref result, "\u0007ENEMY\\[(\\d+)\\]", (i) =>
            {
                return DataBase.enemies[i].ToStringEx(ListDisplayMode.Name);
            });

            GM.gsub_ip(ref result, "\u0007TERM\\[(\\d+)\\]", (int i) =>
            {
                return DataBase.system.terms.vocab[i].name.localization;
            });

            // Runs after the numeric TERM pattern, so only non-numeric keys reach Vocab.get_ex;
            // for example \TERM[12] has already been replaced by vocab entry 12.
            GM.gsub_ip(ref result, "\u0007TERM\\[([^\\]]+)\\]", (s) =>
            {
                new_icons += 1;
                return Vocab.get_ex(s);
            });

            GM.gsub_ip(ref result, "\u0007PLATFORM\\[(\\d+)\\]", (int i) =>
            {
                new_icons += 1;
                return DataBase.system.terms.platform[i].ToStringEx(false);
            });

            GM.gsub_ip(ref result, "\u0007CMD\\[(\\w+)\\]", (string s) =>
            {
                new_icons += 1;
                return "[KEY BINDING]";
            });

            // Inserted text may contain fresh codes, so the whole string is converted again; the
            // recursion ends on the first pass that replaces no TERM-name, PLATFORM or CMD code.
            // CMD alone still costs one extra pass even though its placeholder holds no code.
            if (new_icons > 0)
                result = convert_escape_characters_translators(result, player_index);

            GM.gsub_ip(ref result, "\u0007G", Vocab.currency_unit);
            // Removes every unresolved marker code with an optional bracketed argument, then any
            // marker with the single character after it, so no \x07 is left in the result.
            GM.gsub_ip(ref result, "\u0007\\w+(\\[\\w+\\])?", "");
            GM.gsub_ip(ref result, "\u0007.", "");

            return result;
        }

        /// <summary>
        /// Same as the three-argument overload with event id -1, which means the event is taken
        /// from the player's current message.
        /// </summary>
        public static string convert_escape_characters_game(this string text, int player_index)
        {
            return convert_escape_characters_game(text, player_index, -1);
        }
        /// <summary>
        /// Unlike the translator variant, this one draws icon-and-name text, resolves live event
        /// data, and never strips unknown codes.
        /// </summary>
        public static string convert_escape_characters_game(this string text, int player_index, int event_id)
        {
            string result = text;
            // A ¶ followed by a newline or a space becomes the pair ¶§ before any other code is
            // handled.
            GM.gsub_ip(ref result, "¶\n", "¶§");
            GM.gsub_ip(ref result, "¶ ", "¶§");

            GM.gsub_ip(ref result, @"\\", "\x07");
            GM.gsub_ip(ref result, "\x07\x07", @"\");

            GM.gsub_ip(ref result, "\u0007V\\[(\\d+)\\]", (i) => GameLogic.variables[i].ToString());
            GM.gsub_ip(ref result, "\u0007IV\\[(\\d+)\\]", (i) => GameLogic.island.variables[i].ToString());
            // The lambda writes to the captured event_id, so once it has been filled in from the
            // message, the STRING and TERM lookups later in this call reuse that id. The result is
            // "*" with no event, "#" when the event is not on the map, and "0" when it has no
            // variables.
            GM.gsub_ip(ref result, "\u0007EV\\[(\\d+)\\]", (i) =>
            {
                if (event_id == -1 && GameLogic.messages[player_index] != null)
                    event_id = GameLogic.messages[player_index].event_id;
                if (event_id <= 0) return "*";

                if (!GameLogic.map.events.TryGetValue(event_id, out Game_Event e))
                    return "#";

                if (e.variables == null)
                    return $"{0}";

                return e.variables[i].ToString();
            });
            GM.gsub_ip(ref result, "\u0007PV\\[(\\d+)\\]", (i) => GameLogic.parties[player_index].variables[i].ToString());
            // i selects a database filter and j selects the index into the matched event's stored
            // strings; with no event, j=2 gives " String 2".
            GM.gsub_ip(ref result, "\u0007STRING\\[(\\d+)\\,(\\d+)\\]", (i, j) => 
            {

                if (event_id == -1 && GameLogic.messages[player_index] != null)
                    event_id = GameLogic.messages[player_index].event_id;
                if (event_id <= 0) return $" String {j}";
                var ev = GameLogic.map.filter_events(GameLogic.players[player_index],
                    event_id, DataBase.filters[i], true).FirstOrDefault();

                // Any first match that is not a Game_Event throws, including no match at all,
                // since FirstOrDefault then gives null.
                if (!(ev is Game_Event)) throw new InvalidOperationException();
                var event_ = ev as Game_Event;
                var d = new Game_Strings.global_event_reference()
                {
                    event_id = event_.id,
                    island_id = GameLogic.island.island_id,
                    map_id = GameLogic.map.map_id
                };
                // Stored strings are keyed by event id together with the current island and map
                // ids.
                var data = GameLogic.strings[d];

                // A missing entry or an index past the end yields an empty string.
                string x = data?.data.ElementAtOrDefault(j);
                if (x == null) return "";
                return x;
            });
            GM.gsub_ip(ref result, "\u0007N\\[(\\d+)\\]", (i) => actor_name(i));
            GM.gsub_ip(ref result, "\u0007P\\[(\\d+)\\]", (i) => party_member_name(i, player_index));

            // Counts only the icon-bearing substitutions; ENEMY is left out because it uses the
            // plain name mode.
            int new_icons = 0;

            GM.gsub_ip(ref result, "\u0007ITEM\\[(\\d+)\\]", (i) =>
            {
                new_icons += 1;
                return DataBase.get_item(i).ToStringEx(ListDisplayMode.IconName);
            });

            GM.gsub_ip(ref result, "\u0007SKILL\\[(\\d+)\\]", (i) =>
            {
                new_icons += 1;
                return DataBase.skills[i].ToStringEx(ListDisplayMode.IconName);
            });

            GM.gsub_ip(ref result, "\u0007ISLNAME\\[(\\d+)\\]", (i) =>
            {
                new_icons += 1;
                if (i == GameLogic.island.island_id)
                    return GameLogic.island.display_name;

                string custom_name = null;
                if (GameLogic.world.islands_data.TryGetValue(i, out Game_Island_Data isle) 
                    && !string.IsNullOrEmpty(isle.custom_name))
                    custom_name = isle.custom_name;

                if (custom_name != null)
                    return custom_name;

                // Falls back to the database, where a missing id gives "Island Not Found" rather
                // than the throwing index used by the translator variant.
                PELRILOR.Rpg.Island rpg_island = null;
                if (DataBase.world.islands.TryGetValue(i, out rpg_island) == false)
                    return "Island Not Found";

                return rpg_island.localized_name.localization;
            });

            GM.gsub_ip(ref result, "\u0007WEAPON\\[(\\d+)\\]", (i) =>
            {
                new_icons += 1;
                return DataBase.weapons[i].ToStringEx(ListDisplayMode.IconName);
            });

            GM.gsub_ip(ref result, "\u0007ARMOR\\[(\\d+)\\]", (i) =>
            {
                new_icons += 1;
                return DataBase.armors[i].ToStringEx(ListDisplayMode.IconName);
            });

            GM.gsub_ip(ref result, "\u0007ENEMY\\[(\\d+)\\]", (i) =>
            {
                return DataBase.enemies[i].ToStringEx(ListDisplayMode.Name);
            });

            GM.gsub_ip(ref result, "\u0007TERM\\[(\\d+)\\]", (int i) =>
            {
                new_icons += 1;
                return DataBase.system.terms.vocab[i].ToStringEx(false);
            });

            GM.gsub_ip(ref result, "\u0007TERM\\[([^\\]]+)\\]", (s) =>
            {
                new_icons += 1;
                Term term;
                // Searches each term list in turn, and the first list holding the key wins. The
                // term's text is converted recursively with the same player and event, and an
                // unknown key is returned as written.
                foreach (var list in DataBase.system.terms)
                {
                    if (list != null && list.TryGet(s, out term))
                        return convert_escape_characters_game(term.ToStringEx(false), player_index, event_id);
                }
                return s;
            });

            GM.gsub_ip(ref result, "\u0007PLATFORM\\[(\\d+)\\]", (int i) =>
            {
                new_icons += 1;
                return DataBase.system.terms.platform[i].ToStringEx(false);
            });

            // A numeric argument is read as a Command value, and any other word is passed on as a
            // binding name.
            GM.gsub_ip(ref result, "\u0007CMD\\[(\\w+)\\]", (s) =>
            {
                new_icons += 1;
                int i = 0;
                if (int.TryParse(s, out i))
                    return GameTextHelper.convert_hotkey(player_index, (Command)i);
                return GameTextHelper.convert_hotkey(player_index, s);
            });

            // Backslashes brought in by the substituted text become markers again, so the caller
            // receives them in marked form.
            if (new_icons > 0)
                GM.gsub_ip(ref result, @"\\", "\x07");

            return result;
        }

        /// <summary>
        /// Ids below 1 and empty actor slots both give an empty string, and the actor table is not
        /// read for ids below 1.
        /// </summary>
        internal static string actor_name(int n)
        {
            var actor = n >= 1 ? GameLogic.actors[n] : null;
            return actor == null ? "" : actor.name;
        }
        internal static string party_member_name(int n, int player_index)
        {
            var party = GameLogic.parties[player_index];
            // n is 1-based, so \P[1] is the first party member; ids below 1 and ids past the
            // member count give an empty string.
            var actor = n >= 1 ? party.members.ElementAtOrDefault(n - 1) : null;
            return actor == null ? "" : actor.name;
        }
    }
}
