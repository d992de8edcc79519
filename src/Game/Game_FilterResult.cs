/*
 * Records a set of filtered characters as integer ids and rebuilds the characters on demand. Map
 * events keep their non-negative event id, and players or followers are stored as their negated
 * actor id, so event 5 becomes 5 and actor 3 becomes -3. The sign is the only tag, so 0 is read
 * back as event 0.
 */
using PELRILOR.Rpg;
using System.Collections.Generic;

namespace PELRILOR.Game
{
    internal class Game_FilterResult
    {
        public bool valid = true;

        public List<int> character_ids = new List<int>();

        public Game_FilterResult() { }

        /// <summary>
        /// Keeps the given list itself, so later changes to that list show here.
        /// </summary>
        public Game_FilterResult(List<int> characters)
        {
            this.character_ids = characters;
        }

        public Game_FilterResult(List<Game_Character> filter_characters)
        {
            character_ids.Clear();
            foreach (var ch in filter_characters)
            {
                if (ch is Game_Event ev)
                    character_ids.Add(ev.id);
                else if (ch is Game_Player pl)
                    character_ids.Add(-pl.actor.actor_id);
                else if (ch is Game_Follower fo)
                    character_ids.Add(-fo.actor.actor_id);
            }
        }


        internal IEnumerable<Game_Character> characters
        {
            get
            {
                foreach (var iid in character_ids)
                {

                    if (iid >= 0)
                    {
                        // An event without a live object in the map is built from the map data for
                        // the filter.
                        Game_Event ev = GameLogic.map.events[iid] ?? GameLogic.map.implementEventForFilter(GameLogic.map.map.events[iid]);
                        yield return ev;
                    }
                    else
                        yield return GameLogic.actors[-iid].character; // we need Game_Player or Game_Follower object that in any case refers to the same actor
                }
            }
        }
    }
}
