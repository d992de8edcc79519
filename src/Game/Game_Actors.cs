/*
 * Holds the game's actor objects keyed by id and creates each one on first lookup, so only actors
 * that were requested get stored and serialized.
 */
using System.IO;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public class Game_Actors : IBinarizable
    {
        public RDictionary<int, Game_Actor> _data;

        public Game_Actors()
        {
            _data = new RDictionary<int, Game_Actor>();
        }

        public Game_Actor this[int actor_id]
        {
            get
            {
                // Ids below 1, or ids with no database entry, return null and add nothing to
                // _data.
                if (actor_id < 1)
                    return null;

                if (DataBase.actors[actor_id] is null)
                    return null;

                // The first lookup of a valid id builds the actor and caches it, so later lookups
                // return that same instance.
                if (!_data.ContainsKey(actor_id))
                    _data[actor_id] = new Game_Actor(actor_id);

                return _data[actor_id];
            }
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(_data);
        }

        public void binary_read(BinaryReader br)
        {
            bool not_null = br.ReadBoolean();

            // When the flag is false, _data keeps its current contents instead of being cleared.
            if (not_null)
            {
                _data = new RDictionary<int, Game_Actor>(
                br.ReadArrayOf<int>(true),
                br.ReadArrayOfBin<Game_Actor>());
            }
        }
    }
}
